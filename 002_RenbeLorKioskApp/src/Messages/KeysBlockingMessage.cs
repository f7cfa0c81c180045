using System.Collections.Generic;

namespace RenbeLor.KioskApp.Messages
{
    /// <summary>
    /// BlockedKeys holds names of System.Windows.Forms.Keys members; null keeps the default list.
    /// </summary>
    public class KeysBlockingMessage
    {
        public bool Enabled { get; set; }

        public List<string> BlockedKeys { get; set; }
    }
}
