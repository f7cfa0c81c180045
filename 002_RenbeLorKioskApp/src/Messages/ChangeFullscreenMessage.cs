namespace RenbeLor.KioskApp.Messages
{
    public class ChangeFullscreenMessage
    {
        public bool Fullscreen { get; set; }
    }
}
