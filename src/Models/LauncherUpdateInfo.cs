namespace VelnoVel.Launcher.Models;

public class LauncherUpdateInfo
{
    // MD5 in hex of the newest launcher executable.
    public string Hash { get; set; } = "";
    public string Url { get; set; } = "";
}
