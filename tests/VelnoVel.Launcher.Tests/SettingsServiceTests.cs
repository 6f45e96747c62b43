using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VelnoVel.Launcher.Services;
using Xunit;
using static VelnoVel.Launcher.Services.SettingsService;

namespace VelnoVel.Launcher.Tests;

public sealed class SettingsServiceTests : IDisposable
{
    private const string ServerListJson = """
        {
          "launcherUpdate": { "hash": "abc", "url": "http://127.0.0.1/launcher.exe" },
          "servers": [
            { "id": "main", "name": "Main", "webUrl": "http://127.0.0.1/news.html", "filesXmlUrl": "http://127.0.0.1/main/files.xml", "executable": "bin/Game.exe" },
            { "id": "test", "name": "Test", "filesXmlUrl": "http://127.0.0.1/test/files.xml", "executable": "bin/Game.exe" }
          ]
        }
        """;

    private readonly TestServer _server = new();
    private readonly string _unreachableUrl;

    public SettingsServiceTests()
    {
        // On Linux, ApplicationData follows XDG_CONFIG_HOME: each test gets its own settings folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        _server.Write("servers.json", ServerListJson);
        _server.Write("page.html", "<html>not a server list</html>");
        using var closed = new TestServer();
        _unreachableUrl = closed.Url + "servers.json";
    }

    public void Dispose() => _server.Dispose();

    private SettingsService CreateService(string url)
    {
        var settings = new SettingsService();
        settings.Preferences.ServerListUrl = url;
        return settings;
    }

    [Fact]
    public async Task A_list_from_the_network_is_taken_and_cached()
    {
        var settings = CreateService(_server.Url + "servers.json");
        Assert.Equal(LoadServersResult.Success, await settings.LoadServersAsync());
        Assert.Equal(new[] { "main", "test" }, settings.Servers.Select(s => s.Id));
        Assert.Null(settings.Servers[1].WebUrl);
        Assert.Equal("abc", settings.LauncherUpdate!.Hash);

        var next = new SettingsService();
        Assert.True(next.LoadServersFromCacheSync());
        Assert.Equal("http://127.0.0.1/main/files.xml", next.Servers[0].FilesXmlUrl);
    }

    [Fact]
    public async Task Without_the_network_the_cache_is_used_and_nothing_else()
    {
        Assert.Equal(LoadServersResult.Failed, await CreateService(_unreachableUrl).LoadServersAsync());
        var notAList = CreateService(_server.Url + "page.html");
        Assert.Equal(LoadServersResult.Failed, await notAList.LoadServersAsync());
        Assert.Empty(notAList.Servers);
        Assert.False(new SettingsService().LoadServersFromCacheSync());

        await CreateService(_server.Url + "servers.json").LoadServersAsync();
        foreach (var url in new[] { _unreachableUrl, _server.Url + "page.html", _server.Url + "missing.json" })
        {
            var offline = CreateService(url);
            Assert.Equal(LoadServersResult.FromCache, await offline.LoadServersAsync());
            Assert.Equal(2, offline.Servers.Count);
            Assert.Null(offline.LauncherUpdate);
        }
    }

    [Fact]
    public async Task Preferences_are_kept_and_choose_the_server_and_its_folder()
    {
        var settings = CreateService(_server.Url + "servers.json");
        Assert.Equal(@"C:\Games\VelnoVel", settings.Preferences.InstallPath);
        settings.Preferences.LastServerId = "test";
        settings.Preferences.InstallPath = "/games";
        await settings.SavePreferencesAsync();
        await settings.LoadServersAsync();

        var next = new SettingsService();
        next.LoadServersFromCacheSync();
        var server = next.GetLastOrFirstServer()!;
        Assert.Equal("test", server.Id);
        Assert.Equal(Path.Combine("/games", "test"), next.GetServerInstallPath(server));

        next.Preferences.LastServerId = "gone";
        Assert.Equal("main", next.GetLastOrFirstServer()!.Id);
    }

    [Fact]
    public async Task The_stand_in_content_server_of_stubs_lists_servers_whose_files_install()
    {
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/content"));
        using var content = new TestServer(stubs);
        var settings = CreateService(content.Url + "servers.json");
        Assert.Equal(LoadServersResult.Success, await settings.LoadServersAsync());
        Assert.Equal(2, settings.Servers.Count);

        var updates = new UpdateService();
        foreach (var server in settings.Servers)
        {
            // The list names the stand-in's usual address; here it is served from another port.
            var filesData = (await updates.GetFilesDataAsync(content.Url + new Uri(server.FilesXmlUrl).AbsolutePath.TrimStart('/')))!;
            var installPath = Directory.CreateTempSubdirectory().FullName;
            Assert.NotEmpty(await updates.GetCriticalFilesToUpdateAsync(filesData, installPath));
            Assert.True(await updates.FullCheckAndUpdateAsync(filesData, installPath, CancellationToken.None));
            Assert.True(File.Exists(Path.Combine(installPath, server.Executable)));
        }
    }
}
