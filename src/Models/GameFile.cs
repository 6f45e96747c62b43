namespace VelnoVel.Launcher.Models;

public class GameFile
{
    // Relative to the install folder and to the manifest's address, with forward slashes.
    public string Path { get; set; } = "";
    public string Hash { get; set; } = "";
    public bool Critical { get; set; }
}
