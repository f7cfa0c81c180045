namespace RenbeLor.KioskInstaller.Constants
{
    /// <summary>
    /// State of one step or of a whole run. NotExecuted is the default of a fresh step.
    /// </summary>
    public enum InstallationResult
    {
        NotExecuted,
        Running,
        Success,
        Fail
    }
}
