/*
 * Describes an installation as named config values plus the ordered list of its steps.
 */
using System.Collections.Generic;

namespace RenbeLor.KioskInstaller.Models
{
    public class InstallDefinition
    {
        public Dictionary<string, string> Config { get; set; }
        public List<InstallationStep> Steps { get; set; }
    }
}
