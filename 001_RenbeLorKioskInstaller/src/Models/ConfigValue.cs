/*
 * Holds one editable key/value pair as a ReactiveObject. Its setters assign the fields directly
 * and raise no change notifications, so bound views are not told about edits.
 */
using ReactiveUI;

namespace RenbeLor.KioskInstaller.Models
{
    public class ConfigValue : ReactiveObject
    {
        private string key;
        private string value;

        public ConfigValue(string key, string value)
        {
            this.key = key;
            this.value = value;
        }

        public string Key
        {
            get => key;
            set => key = value;
        }

        public string Value
        {
            get => value;
            set => this.value = value;
        }
    }
}
