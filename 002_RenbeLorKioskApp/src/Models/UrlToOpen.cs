namespace RenbeLor.KioskApp.Models
{
    /// <summary>
    /// A URL for a browser to open. MessageId is that of the server message that asked for it, or
    /// null. The trailing slash is trimmed, as the browser's navigation events compare it.
    /// </summary>
    public class UrlToOpen
    {
        public UrlToOpen(string url) : this(null, url)
        {
        }

        public UrlToOpen(string messageId, string url)
        {
            MessageId = messageId;
            Url = url?.TrimEnd('/');
        }

        public string MessageId { get; }

        public string Url { get; }
    }
}
