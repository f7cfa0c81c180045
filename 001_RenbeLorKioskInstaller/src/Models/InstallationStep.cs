/*
 * Pairs each step's install and uninstall definitions, and holds a RunAs record made of a value
 * source, a key and a password.
 */
using RenbeLor.KioskInstaller.Constants;

namespace RenbeLor.KioskInstaller.Models
{
    public class RunAs
    {
        public ValueSources Source { get; set; }

        public string Key { get; set; }

        public string Password { get; set; }
    }

    public class InstallationStep
    {
        public InstallationStepDefinition Install { get; set; }

        public InstallationStepDefinition Uninstall { get; set; }
    }
}
