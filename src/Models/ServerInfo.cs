namespace VelnoVel.Launcher.Models;

/// <summary>A game server as named in the server list.</summary>
public class ServerInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? WebUrl { get; set; }
    public string FilesXmlUrl { get; set; } = "";
    // A path under the server's install folder, with forward slashes (e.g. bin/Game.exe).
    public string Executable { get; set; } = "";
}
