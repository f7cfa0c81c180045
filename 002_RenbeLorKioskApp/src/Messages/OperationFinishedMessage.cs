/*
 * Message type that holds only the message id given at construction.
 */
namespace RenbeLor.KioskApp.Messages
{
    public class OperationFinishedMessage : BaseMessageWithId
    {
        public OperationFinishedMessage(string messageId)
        {
            MessageId = messageId;
        }
    }
}
