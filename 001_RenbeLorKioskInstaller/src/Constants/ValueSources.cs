namespace RenbeLor.KioskInstaller.Constants
{
    /// <summary>
    /// Where RunAs.Key is looked up. No runner reads it yet, so it names no source.
    /// </summary>
    public enum ValueSources
    {
    }
}
