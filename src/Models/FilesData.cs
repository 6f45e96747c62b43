using System.Collections.Generic;

namespace VelnoVel.Launcher.Models;

/// <summary>A server's files manifest (files.xml) and the address it came from.</summary>
public class FilesData
{
    public string Url { get; set; } = "";
    public List<GameFile> Files { get; set; } = new();
}
