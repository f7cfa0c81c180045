/*
 * Reads registry values by full key path and turns failures into defaults.
 */
using Microsoft.Win32;
using System;

namespace RenbeLor.KioskInstaller.Helpers
{
    public static class RegistryHelper
    {
        public static bool KeyExists(string key)
        {
            // Null means the key is absent. An existing key with no default value still returns
            // the empty-string fallback.
            return Registry.GetValue(key, "", "") != null;
        }

        public static T GetValue<T>(string key, string valueKey, T defaultValue = default(T))
        {
            try
            {
                // A missing key yields null, so for a value type such as int the cast throws and
                // defaultValue is returned instead.
                return (T)Registry.GetValue(key, valueKey, defaultValue);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }
}
