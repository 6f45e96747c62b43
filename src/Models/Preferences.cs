namespace VelnoVel.Launcher.Models;

/// <summary>The user's preferences, kept in settings.json.</summary>
public class Preferences
{
    public string? Language { get; set; }
    public string InstallPath { get; set; } = @"C:\Games\VelnoVel";
    public string? LastServerId { get; set; }
    // Where the server list is fetched; the default is the stand-in in stubs/.
    public string ServerListUrl { get; set; } = "http://localhost:8080/servers.json";
}
