namespace VelnoVel.Launcher.Models;

// Ready is not the first member: the default state must not enable Play.
public enum LauncherState
{
    Checking,
    NotInstalled,
    CriticalFailed,
    Updating,
    Ready
}
