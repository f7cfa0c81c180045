using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RenbeLor.KioskApp.Constants;
using RenbeLor.KioskApp.ViewModels;

namespace RenbeLor.KioskApp.Messages
{
    /// <summary>
    /// The envelope of every message on the socket, in both directions.
    /// </summary>
    public class MessageWrapper
    {
        /// <summary>
        /// The class each incoming message type's payload is read into. Types not listed carry no
        /// payload that the kiosk reads.
        /// </summary>
        private static readonly Dictionary<string, Type> PayloadTypes = new Dictionary<string, Type>
        {
            [MessageTypes.ChangeAppSettings] = typeof(AppSettings),
            [MessageTypes.ChangeFullscreen] = typeof(ChangeFullscreenMessage),
            [MessageTypes.KeysBlocking] = typeof(KeysBlockingMessage),
            [MessageTypes.SwitchToBrowser] = typeof(SwitchToBrowserMessage),
            [MessageTypes.RestartBrowser] = typeof(RestartBrowserMessage),
            [MessageTypes.ChangeUrl] = typeof(ChangeUrlMessage),
            [MessageTypes.RefreshBrowser] = typeof(RefreshBrowserMessage),
        };

        public MessageWrapper()
        {
        }

        public MessageWrapper(string messageType, object payload)
        {
            MessageType = messageType;
            Payload = payload;
        }

        public string MessageType { get; set; }

        public string MessageId { get; set; }

        public object Payload { get; set; }

        /// <summary>
        /// Replaces the JSON payload with the typed message that MessageType names.
        /// </summary>
        public void DeserializePayload()
        {
            if (Payload is JToken json && MessageType != null && PayloadTypes.TryGetValue(MessageType, out var type))
            {
                Payload = json.ToObject(type);
            }
        }

        public static BaseMessageWithId SuccessMessage(string messageId) => new Messages.SuccessMessage(messageId);

        public static BaseMessageWithId ErrorMessage(string messageId, string message, Exception ex) =>
            new Messages.ErrorMessage(message, ex) { MessageId = messageId };
    }
}
