using System;

namespace RenbeLor.KioskApp.Messages
{
    /// <summary>
    /// Sent over the socket with the type name "Error". The exception goes as text, stack trace
    /// included.
    /// </summary>
    public class ErrorMessage : BaseMessageWithId
    {
        public ErrorMessage(string message, Exception exception)
        {
            Message = message;
            Exception = exception?.ToString();
        }

        public string Message { get; }

        public string Exception { get; }
    }
}
