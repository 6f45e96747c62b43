using System.Collections.Generic;

namespace VelnoVel.Launcher.Models;

/// <summary>The server list's JSON; Servers stays null for text that is not a server list.</summary>
public class ServerList
{
    public LauncherUpdateInfo? LauncherUpdate { get; set; }
    public List<ServerInfo>? Servers { get; set; }
}
