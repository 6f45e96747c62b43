using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace VelnoVel.Launcher.Services;

/// <summary>Texts from Languages/{code}.json beside the app, with English as the fallback.</summary>
public class LocalizationService
{
    public static readonly (string Code, string DisplayCode, string Name)[] SupportedLanguages =
    {
        ("en", "EN", "English"),
        ("de", "DE", "Deutsch")
    };

    private readonly Dictionary<string, string> _english = ReadLanguageFile("en");
    private Dictionary<string, string> _strings = new();

    public string this[string key] =>
        _strings.TryGetValue(key, out var text) || _english.TryGetValue(key, out text) ? text : key;

    public void LoadLanguage(string code)
    {
        _strings = SupportedLanguages.Any(l => l.Code == code) ? ReadLanguageFile(code) : _english;
    }

    public string GetString(string key, params object[] args) => string.Format(this[key], args);

    private static Dictionary<string, string> ReadLanguageFile(string code)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Languages", $"{code}.json");
        return File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
            : new();
    }
}
