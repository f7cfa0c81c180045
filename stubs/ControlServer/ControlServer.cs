// Stand-in for the kiosk's control server, which is another program that cannot be had here.
// It accepts the kiosk's websocket connections on an HttpListener prefix, sends them the text it is
// given and raises MessageReceived for every text message a kiosk sends back.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RenbeLor.Stubs
{
    public sealed class ControlServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly ConcurrentDictionary<WebSocket, bool> kiosks = new ConcurrentDictionary<WebSocket, bool>();

        /// <summary>
        /// prefix is an HttpListener prefix such as http://localhost:8181/; kiosks connect to the
        /// same address with ws:// in front.
        /// </summary>
        public ControlServer(string prefix)
        {
            listener.Prefixes.Add(prefix);
        }

        public event Action<string> MessageReceived;

        public void Start()
        {
            listener.Start();
            _ = AcceptAsync();
        }

        /// <summary>
        /// Sends the text to every connected kiosk.
        /// </summary>
        public async Task SendAsync(string message)
        {
            var bytes = Encoding.UTF8.GetBytes(message);

            foreach (var kiosk in kiosks.Keys)
            {
                await kiosk.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
            }
        }

        private async Task AcceptAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;

                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }

                if (!context.Request.IsWebSocketRequest)
                {
                    context.Response.StatusCode = 400;
                    context.Response.Close();
                    continue;
                }

                var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                kiosks[socket] = true;
                _ = ReceiveAsync(socket);
            }
        }

        private async Task ReceiveAsync(WebSocket socket)
        {
            var buffer = new byte[16 * 1024];
            var message = new MemoryStream();

            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(buffer, CancellationToken.None);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }

                    message.Write(buffer, 0, result.Count);

                    if (result.EndOfMessage)
                    {
                        MessageReceived?.Invoke(Encoding.UTF8.GetString(message.ToArray()));
                        message.SetLength(0);
                    }
                }
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                kiosks.TryRemove(socket, out _);
                socket.Dispose();
            }
        }

        /// <summary>
        /// Stops listening and drops every kiosk connection.
        /// </summary>
        public void Dispose()
        {
            listener.Close();

            foreach (var kiosk in kiosks.Keys)
            {
                kiosk.Abort();
            }
        }
    }
}
