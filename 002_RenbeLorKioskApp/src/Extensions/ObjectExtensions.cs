using System;
using Newtonsoft.Json.Linq;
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
        /// A payload that is already a T is returned as it is; any other, such as the JSON of a
        /// message type that DeserializePayload leaves untyped, is converted to T.
        /// </summary>
        public static T To<T>(this object payload) =>
            payload is T typed ? typed : JToken.FromObject(payload).ToObject<T>();

        public static T To<T>(this MessageWrapper message) => message.Payload.To<T>();
    }
}
