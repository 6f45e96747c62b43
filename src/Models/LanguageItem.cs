namespace VelnoVel.Launcher.Models;

public class LanguageItem
{
    public string Code { get; set; } = "";
    public string DisplayCode { get; set; } = "";
    public string Name { get; set; } = "";
}
