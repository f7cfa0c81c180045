using System;
using Newtonsoft.Json;
using RenbeLor.KioskApp.Constants;
using RenbeLor.KioskApp.Interfaces;
using RenbeLor.KioskApp.Messages;
using RenbeLor.KioskApp.ViewModels;
using Xunit;

namespace RenbeLorKiosk.Tests
{
    public class MessageWrapperTests
    {
        private static MessageWrapper Read(string messageType, string payload)
        {
            var message = JsonConvert.DeserializeObject<MessageWrapper>(
                $"{{\"MessageType\":\"{messageType}\",\"MessageId\":\"id-1\",\"Payload\":{payload}}}");
            message.DeserializePayload();
            return message;
        }

        [Theory]
        [InlineData(MessageTypes.ChangeAppSettings, "{\"DefaultUrl\":\"http://kiosk.test\",\"Controls\":{\"UrlFieldVisible\":true}}", typeof(AppSettings))]
        [InlineData(MessageTypes.ChangeFullscreen, "{\"Fullscreen\":false}", typeof(ChangeFullscreenMessage))]
        [InlineData(MessageTypes.KeysBlocking, "{\"Enabled\":true,\"BlockedKeys\":[\"LWin\"]}", typeof(KeysBlockingMessage))]
        [InlineData(MessageTypes.SwitchToBrowser, "{\"Browser\":\"Secondary\"}", typeof(SwitchToBrowserMessage))]
        [InlineData(MessageTypes.RestartBrowser, "{\"Browser\":\"Secondary\",\"ChromiumArgs\":\"--mute-audio\"}", typeof(RestartBrowserMessage))]
        [InlineData(MessageTypes.ChangeUrl, "{\"Browser\":\"Secondary\",\"NewUrl\":\"http://kiosk.test\"}", typeof(ChangeUrlMessage))]
        [InlineData(MessageTypes.RefreshBrowser, "{\"Browser\":\"Secondary\"}", typeof(RefreshBrowserMessage))]
        public void Payload_IsTypedByMessageType(string messageType, string payload, Type expected)
        {
            var message = Read(messageType, payload);

            Assert.IsType(expected, message.Payload);
            Assert.Equal("id-1", message.MessageId);
            // Browser messages are routed to their browser by this interface.
            if (message.Payload is IBrowserBasedMessage browserMessage)
            {
                Assert.Equal(BrowserTypes.Secondary, browserMessage.Browser);
            }
        }

        [Fact]
        public void TypedSettingsPayload_KeepsNestedValues()
        {
            var settings = (AppSettings) Read(MessageTypes.ChangeAppSettings,
                "{\"DefaultUrl\":\"http://kiosk.test\",\"Controls\":{\"UrlFieldVisible\":true},\"WebView2Options\":{\"ChromiumArgs\":\"--kiosk\"}}").Payload;

            Assert.Equal("http://kiosk.test", settings.DefaultUrl);
            Assert.True(settings.Controls.UrlFieldVisible);
            Assert.False(settings.Controls.BackButtonVisible);
            Assert.Equal("--kiosk", settings.WebView2Options.ChromiumArgs);
        }
    }
}
