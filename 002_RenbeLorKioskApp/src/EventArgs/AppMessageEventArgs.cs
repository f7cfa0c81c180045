using RenbeLor.KioskApp.Messages;

namespace RenbeLor.KioskApp.EventArgs
{
    /// <summary>
    /// Carries one message read from the control server.
    /// </summary>
    public class AppMessageEventArgs : System.EventArgs
    {
        public AppMessageEventArgs(MessageWrapper message)
        {
            Message = message;
        }

        public MessageWrapper Message { get; }
    }
}
