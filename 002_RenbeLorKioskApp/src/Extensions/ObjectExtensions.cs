using System;
using RenbeLor.KioskApp.Messages;

namespace RenbeLor.KioskApp.Extensions
{
    public static class ObjectExtensions
    {
        public static bool IsNull(this object value) => value == null;

        public static bool IsNotNull(this object value) => value != null;

        public static bool IsNotEmptyString(this string value) => !string.IsNullOrEmpty(value);

        public static Uri ToUri(this string value, UriKind uriKind) => new Uri(value, uriKind);

        /// <summary>
        /// The payload as the typed message that MessageWrapper.DeserializePayload made of it.
        /// </summary>
        public static T To<T>(this object payload) => (T) payload;

        public static T To<T>(this MessageWrapper message) => message.Payload.To<T>();
    }
}
