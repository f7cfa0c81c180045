namespace RenbeLor.KioskInstaller.Constants
{
    /// <summary>
    /// How a step's script is started: in a PowerShell runspace or as a child process.
    /// </summary>
    public enum Runners
    {
        Powershell,
        Cmd
    }
}
