/*
 * Copies a string one character at a time into a new SecureString, which is returned still
 * writable rather than read-only.
 */
using System.Security;

namespace RenbeLor.KioskInstaller.Extensions
{
    public static class StringExtensions
    {
        public static SecureString ToSecureString(this string text)
        {
            var secureString = new SecureString();

            foreach (var character in text)
            {
                secureString.AppendChar(character);
            }

            return secureString;
        }
    }
}
