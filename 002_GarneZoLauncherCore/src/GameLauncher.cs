namespace GarneZo.Launcher.Core;

public sealed partial class GameLauncher
{
    /// <summary>Windows PowerShell under the system folder, never whatever "powershell" the PATH finds first.</summary>
    public static string PowerShellPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
}
