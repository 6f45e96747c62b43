using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VelnoVel.Launcher.Models;
using VelnoVel.Launcher.Services;
using Xunit;

namespace VelnoVel.Launcher.Tests;

public sealed class UpdateServiceTests : IDisposable
{
    private readonly TestServer _server = new();
    private readonly UpdateService _updates = new();
    private readonly string _installPath = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => _server.Dispose();

    private void WriteLocal(string path, string text) => TestServer.WriteFile(_installPath, path, text);

    private async Task<FilesData> ServeManifestAsync(params (string Path, string Text, bool Critical)[] files)
    {
        foreach (var file in files)
            _server.Write("game/" + file.Path, file.Text);
        _server.Write("game/files.xml", "<files>" + string.Concat(files.Select(f =>
            $"<file path=\"{f.Path}\" hash=\"{TestServer.Md5(f.Text).ToLowerInvariant()}\"{(f.Critical ? " critical=\"true\"" : "")} />")) + "</files>");
        return (await _updates.GetFilesDataAsync(_server.Url + "game/files.xml"))!;
    }

    [Fact]
    public async Task The_manifest_is_read_and_a_missing_one_gives_null()
    {
        var filesData = await ServeManifestAsync(("bin/Game.exe", "game", true), ("data/map01.dat", "map", false));
        Assert.Equal(new[] { "bin/Game.exe", "data/map01.dat" }, filesData.Files.Select(f => f.Path));
        Assert.Equal(new[] { true, false }, filesData.Files.Select(f => f.Critical));
        Assert.Equal(TestServer.Md5("map").ToLowerInvariant(), filesData.Files[1].Hash);

        Assert.Null(await _updates.GetFilesDataAsync(_server.Url + "missing.xml"));
        using var closed = new TestServer();
        Assert.Null(await _updates.GetFilesDataAsync(closed.Url + "files.xml"));
    }

    [Fact]
    public async Task The_critical_check_names_critical_files_that_are_missing_or_changed()
    {
        var filesData = await ServeManifestAsync(
            ("bin/missing.exe", "a", true), ("bin/same.dll", "b", true), ("bin/changed.dll", "c", true), ("data/map.dat", "d", false));
        WriteLocal("bin/same.dll", "b");
        WriteLocal("bin/changed.dll", "old");

        var toUpdate = await _updates.GetCriticalFilesToUpdateAsync(filesData, _installPath);
        Assert.Equal(new[] { "bin/missing.exe", "bin/changed.dll" }, toUpdate.Select(f => f.Path));
    }

    [Fact]
    public async Task A_full_check_downloads_what_differs_and_fails_on_a_bad_file()
    {
        var filesData = await ServeManifestAsync(("bin/Game.exe", "game", true), ("data/maps/map01.dat", "map", false));
        WriteLocal("bin/Game.exe", "old");
        var progress = new List<(int Overall, int File)>();
        _updates.ProgressChanged += (_, p) => progress.Add(p);

        Assert.True(await _updates.FullCheckAndUpdateAsync(filesData, _installPath, CancellationToken.None));
        Assert.Equal("map", File.ReadAllText(Path.Combine(_installPath, "data", "maps", "map01.dat")));
        Assert.Empty(await _updates.GetCriticalFilesToUpdateAsync(filesData, _installPath));
        Assert.Equal(100, progress[^1].Overall);

        filesData.Files.Add(new GameFile { Path = "data/bad.dat", Hash = TestServer.Md5("good") });
        _server.Write("game/data/bad.dat", "bad");
        Assert.False(await _updates.FullCheckAndUpdateAsync(filesData, _installPath, CancellationToken.None));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => _updates.FullCheckAndUpdateAsync(filesData, _installPath, new CancellationToken(true)));
    }

    [Fact]
    public async Task Self_update_downloads_only_a_launcher_other_than_the_running_one()
    {
        File.Copy(Environment.ProcessPath!, Path.Combine(_server.Root, "running.exe"));
        var runningHash = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(File.ReadAllBytes(Environment.ProcessPath!)));
        Assert.False(await _updates.CheckSelfUpdateAsync(new LauncherUpdateInfo { Hash = runningHash, Url = _server.Url + "running.exe" }));

        _server.Write("new.exe", "new launcher");
        Assert.True(await _updates.CheckSelfUpdateAsync(new LauncherUpdateInfo { Hash = TestServer.Md5("new launcher"), Url = _server.Url + "new.exe" }));
        Assert.False(await _updates.CheckSelfUpdateAsync(new LauncherUpdateInfo { Hash = TestServer.Md5("other"), Url = _server.Url + "new.exe" }));
    }
}
