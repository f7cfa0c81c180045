/*
 * Message type that holds only the message id given at construction.
 */
namespace RenbeLor.KioskApp.Messages
{
    public class SuccessMessage : BaseMessageWithId
    {
        public SuccessMessage(string messageId)
        {
            MessageId = messageId;
        }
    }
}
