namespace RenbeLor.KioskInstaller.Constants
{
    /// <summary>
    /// Outcome of running one script through CommandRunner.
    /// </summary>
    public enum ExecutionResult
    {
        Success,
        Error
    }
}
