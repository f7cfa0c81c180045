namespace RenbeLor.KioskInstaller.Constants
{
    /// <summary>
    /// Which page list the wizard walks through.
    /// </summary>
    public enum SetupTypes
    {
        Install,
        Uninstall
    }
}
