using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using RenbeLor.KioskInstaller.Loggers;
using RenbeLor.KioskApp.Constants;
using RenbeLor.KioskApp.Helpers;
using RenbeLor.KioskApp.Messages;
using RenbeLor.KioskApp.Providers;
using RenbeLor.Stubs;
using Xunit;

namespace RenbeLorKiosk.Tests
{
    /// <summary>
    /// The kiosk's websocket provider against the control-server stand-in on this machine.
    /// </summary>
    public class WebsocketProviderTests : IDisposable
    {
        private const string Greeting = "Websocket connection open";
        private readonly string prefix;
        private readonly BlockingCollection<string> fromKiosk = new BlockingCollection<string>();
        private readonly BlockingCollection<MessageWrapper> fromServer = new BlockingCollection<MessageWrapper>();
        private readonly WebsocketProvider provider;
        private ControlServer server;

        public WebsocketProviderTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();

            prefix = $"http://localhost:{port}/";
            server = StartServer();

            var runData = new RunData();
            runData.InitializeUrls(serverUrl: $"ws://localhost:{port}/");
            provider = new WebsocketProvider(NullLoggerFactory.Instance, runData);
            provider.MessageReceived += (sender, args) => fromServer.Add(args.Message);
        }

        private ControlServer StartServer()
        {
            var controlServer = new ControlServer(prefix);
            controlServer.MessageReceived += fromKiosk.Add;
            controlServer.Start();
            return controlServer;
        }

        private string NextFromKiosk()
        {
            Assert.True(fromKiosk.TryTake(out var message, TimeSpan.FromSeconds(30)), "the kiosk sent nothing");
            return message;
        }

        public void Dispose()
        {
            provider.Dispose();
            server.Dispose();
        }

        [Fact]
        public async Task ServerMessage_ArrivesTyped_AndRepliesCarryItsId()
        {
            provider.Connect();
            Assert.Equal(Greeting, NextFromKiosk());

            // An unreadable message is dropped; the next one still arrives.
            await server.SendAsync("not a message");
            await server.SendAsync("{\"MessageType\":\"ChangeUrl\",\"MessageId\":\"m1\",\"Payload\":{\"Browser\":\"Secondary\",\"NewUrl\":\"http://kiosk.test/page\"}}");

            Assert.True(fromServer.TryTake(out var message, TimeSpan.FromSeconds(10)));
            var changeUrl = Assert.IsType<ChangeUrlMessage>(message.Payload);
            Assert.Equal(BrowserTypes.Secondary, changeUrl.Browser);
            Assert.Equal("http://kiosk.test/page", changeUrl.NewUrl);

            provider.SendMessage(MessageWrapper.SuccessMessage(message.MessageId));
            var success = JObject.Parse(NextFromKiosk());
            Assert.Equal("Success", (string) success["MessageType"]);
            Assert.Equal("m1", (string) success["Payload"]["MessageId"]);

            provider.SendMessage(MessageWrapper.ErrorMessage(message.MessageId, "Could not open", new InvalidOperationException("no browser")));
            var error = JObject.Parse(NextFromKiosk());
            Assert.Equal("Error", (string) error["MessageType"]);
            Assert.Equal("m1", (string) error["Payload"]["MessageId"]);
            Assert.Equal("Could not open", (string) error["Payload"]["Message"]);
            Assert.Contains("no browser", (string) error["Payload"]["Exception"]);
        }

        [Fact]
        public void DroppedConnection_IsOpenedAgain()
        {
            provider.Connect();
            Assert.Equal(Greeting, NextFromKiosk());

            server.Dispose();
            server = StartServer();

            Assert.Equal(Greeting, NextFromKiosk());
        }

        [Fact]
        public void UnreachableServer_IsRetriedOnTheTimer_NotInALoop()
        {
            server.Dispose();
            var attempts = 0;
            var log = new Subject<string>();
            log.Subscribe(line => { if (line.StartsWith("Connecting to websocket")) Interlocked.Increment(ref attempts); });
            var runData = new RunData();
            runData.InitializeUrls(serverUrl: prefix.Replace("http:", "ws:"));
            using (var loggerFactory = LoggerFactory.Create(builder =>
                       builder.AddProvider(new StreamLoggerProvider(new StreamLoggerConfig { MinLogLevel = LogLevel.Trace, Stream = log }))))
            {
                var unreachable = new WebsocketProvider(loggerFactory, runData);
                unreachable.Connect();
                Thread.Sleep(TimeSpan.FromSeconds(3));
                unreachable.Dispose();
            }

            // The first Connect and the timer's immediate retry; the next one is 15 seconds away.
            Assert.InRange(attempts, 1, 3);
        }
    }
}
