using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using VelnoVel.Launcher.Services;
using Xunit;

namespace VelnoVel.Launcher.Tests;

public class LocalizationServiceTests
{
    private static readonly string LanguagesFolder = Path.Combine(AppContext.BaseDirectory, "Languages");

    [Fact]
    public void Texts_come_from_the_chosen_language_with_English_as_fallback()
    {
        var localization = new LocalizationService();
        localization.LoadLanguage("de");
        Assert.Equal("Spielen", localization["play"]);
        Assert.Equal("Keine Verbindung zu Server Main.", localization.GetString("cannotConnectServer", "Main"));

        localization.LoadLanguage("xx");
        Assert.Equal("Play", localization["play"]);
        Assert.Equal("noSuchKey", localization["noSuchKey"]);
    }

    [Fact]
    public void A_key_missing_from_a_language_falls_back_to_English()
    {
        var germanPath = Path.Combine(LanguagesFolder, "de.json");
        var german = File.ReadAllText(germanPath);
        try
        {
            File.WriteAllText(germanPath, "{ \"play\": \"Spielen\" }");
            var localization = new LocalizationService();
            localization.LoadLanguage("de");
            Assert.Equal("Spielen", localization["play"]);
            Assert.Equal("Save", localization["save"]);
        }
        finally
        {
            File.WriteAllText(germanPath, german);
        }
    }

    [Fact]
    public void Every_language_file_holds_the_same_keys()
    {
        var english = ReadKeys("en");
        foreach (var language in LocalizationService.SupportedLanguages)
            Assert.Equal(english, ReadKeys(language.Code));
    }

    private static SortedSet<string> ReadKeys(string code) =>
        new(JsonSerializer.Deserialize<Dictionary<string, string>>(
            File.ReadAllText(Path.Combine(LanguagesFolder, $"{code}.json")))!.Keys);
}
