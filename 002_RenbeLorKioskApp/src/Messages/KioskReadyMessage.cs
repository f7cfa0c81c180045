namespace RenbeLor.KioskApp.Messages
{
    /// <summary>
    /// Sent over the socket with the type name "KioskReady" once the primary browser is up.
    /// </summary>
    public class KioskReadyMessage
    {
    }
}
