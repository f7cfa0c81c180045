/*
 * Keeps a WebSocket4Net client connection to the endpoint from RunData. Incoming text is turned
 * into MessageWrapper objects and raised through MessageReceived, and outgoing objects are wrapped
 * the same way before sending. The constructor only builds the socket, so Connect must be called
 * to open it. When the socket closes, a timer repeatedly discards it, builds a new one and
 * connects, until an Opened event stops the timer. Socket events and the timer callback can run on
 * other threads, which is why the running flag is volatile.
 */
using System;
using System.Threading;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RenbeLor.KioskApp.EventArgs;
using RenbeLor.KioskApp.Extensions;
using RenbeLor.KioskApp.Helpers;
using RenbeLor.KioskApp.Messages;
using RenbeLor.KioskApp.Models;
using SuperSocket.ClientEngine;
using WebSocket4Net;

namespace RenbeLor.KioskApp.Providers
{
    public class WebsocketProvider : BaseProvider
    {
        private readonly ILogger logger;
        private readonly RunData runData;

        public event EventHandler<AppMessageEventArgs> MessageReceived;

        public Uri BaseUri { get; }

        private Timer reconnectTimer;
        /// <summary>
        /// Replaced with a new instance on each reconnect, and the event handlers move from the old
        /// instance to the new one.
        /// </summary>
        private WebSocket websocket;

        /// <summary>
        /// Prevents a second reconnect timer from starting while one is already active.
        /// </summary>
        private volatile bool timerRunning;

        public WebsocketProvider(ILoggerFactory loggerFactory, RunData runData) : base(loggerFactory, typeof(WebsocketProvider))
        {
            logger = loggerFactory.CreateLogger<WebsocketProvider>();
            this.runData = runData;
            BaseUri = runData.Urls.WebsocketEndpoint.ToUri(UriKind.Absolute);

            CreateWebsocket();
        }

        private void CreateWebsocket()
        {
            websocket = new WebSocket(BaseUri.ToString())
            {
                AutoSendPingInterval = 5,
                EnableAutoSendPing = true,
            };
            RegisterEventHandlers();
        }

        private void RegisterEventHandlers()
        {
            websocket.Opened += Websocket_Opened;
            websocket.Error += Websocket_Error;
            websocket.Closed += Websocket_Closed;
            websocket.MessageReceived += Websocket_MessageReceived;
        }

        private void UnregisterEventHandlers()
        {
            if (websocket.IsNull())
            {
                return;
            }
            websocket.Opened -= Websocket_Opened;
            websocket.Error -= Websocket_Error;
            websocket.Closed -= Websocket_Closed;
            websocket.MessageReceived -= Websocket_MessageReceived;
        }

        private void RecreateWebsocket()
        {
            // Handlers come off the old socket first, so its closing never reaches
            // Websocket_Closed or the rest of this provider.
            UnregisterEventHandlers(); 
            websocket.Dispose();
            websocket = null;
            CreateWebsocket();
            // This runs on the timer callback thread, and a successful open raises Opened, which
            // stops the timer.
            this.Connect();
        }

        private void ReconnectTimerElapsed(object state)
        {
            RecreateWebsocket();
        }

        private void Websocket_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            try
            {
                var message = e.Message;

                // The payload is decoded in a second step after the wrapper. A null wrapper skips
                // that step and is still passed on to subscribers.
                var msg = JsonConvert.DeserializeObject<MessageWrapper>(message);
                msg?.DeserializePayload();
                logger.LogInformation("Websocket message received with text: {message}", message);

                MessageReceived?.Invoke(this, new AppMessageEventArgs(msg));
            }
            catch (Exception ex)
            {
                // Any failure in parsing or in a subscriber's handler is logged here and not
                // rethrown.
                logger.LogWarning(ex, "Could not read websocket message: {message}", e.Message);
            }
        }

        private void Websocket_Closed(object sender, System.EventArgs e)
        {
            logger.LogWarning("Websocket closed, trying to reconnect");
            // Further Closed events while the timer is active do nothing more.
            if (timerRunning == false)
            {
                // The first reconnect runs at once, and then every 15 seconds until the socket
                // opens or Dispose stops the timer.
                this.reconnectTimer = new Timer(this.ReconnectTimerElapsed, null, TimeSpan.FromSeconds(0),
                    TimeSpan.FromSeconds(15));
                this.timerRunning = true;
            }
        }

        private void Websocket_Error(object sender, ErrorEventArgs e)
        {
            logger.LogError(e.Exception, "Websocket error.");
        }

        private void Websocket_Opened(object sender, System.EventArgs e)
        {
            // A plain text greeting, not a MessageWrapper, is sent as soon as the connection
            // opens.
            websocket.Send("Websocket connection open");
            // Opening ends the reconnect cycle, and the null check skips this on the first
            // connect, when no timer exists.
            if (this.reconnectTimer != null)
            {
                ClearTimer();
            }
        }

        private void ClearTimer()
        {
            reconnectTimer?.Dispose();
            reconnectTimer = null;
            this.timerRunning = false;
        }

        public void Connect()
        {
            logger.LogInformation("Connecting to websocket {url}", BaseUri.ToString());

            try
            {
                // Calls made while the socket is connecting, open or closing do nothing.
                if (websocket.State == WebSocketState.Closed || websocket.State.Equals(WebSocketState.None))
                {
                    websocket.Open();
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Could not open websocket connection to: {websocketUrl}", BaseUri.ToString());
                // If the socket is open despite the error, the reconnect timer is stopped just as
                // Websocket_Opened would stop it.
                if (websocket.State == WebSocketState.Open)
                {
                    this.ClearTimer();
                }
            }
        }

        public OperationResult<MessageWrapper> SendMessage(object data)
        {
            logger.LogInformation("Connecting to websocket {url}", BaseUri.ToString());

            // Only null, closing and closed sockets throw here. Errors from Send itself are logged
            // and returned as a failed result.
            if (websocket.IsNull() || websocket.State == WebSocketState.Closing || websocket.State == WebSocketState.Closed)
            {
                throw new InvalidOperationException("Websocket is either closed or closing");
            }

            // The message type is the class name with every "Message" removed, so SuccessMessage
            // becomes "Success" and OperationFinishedMessage becomes "OperationFinished".
            var message = new MessageWrapper(data.GetType().Name.Replace("Message", ""), data);

            try
            {
                websocket.Send(JsonConvert.SerializeObject(message));
                return OperationResult<MessageWrapper>.Success(message);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Could not send message through websocket connection to: {websocketUrl}", BaseUri.ToString());
                return OperationResult<MessageWrapper>.Fail(message);
            }
        }

        public void Dispose()
        {
            // Handlers are removed before the socket is disposed, so its closing cannot start a
            // new reconnect timer.
            UnregisterEventHandlers();
            this.reconnectTimer?.Dispose();
            websocket?.Dispose();
        }
    }
}
