namespace RenbeLor.KioskApp.Messages
{
    /// <summary>
    /// A message that answers or refers to the server message with this id.
    /// </summary>
    public class BaseMessageWithId
    {
        public string MessageId { get; set; }
    }
}
