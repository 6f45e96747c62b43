using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using VelnoVel.Launcher.Models;

namespace VelnoVel.Launcher.Services;

/// <summary>
/// Reads a server's files manifest, checks the local files against its MD5 hashes, downloads
/// the ones that differ, and replaces the launcher itself with a newer build.
/// </summary>
public class UpdateService
{
    // The downloaded launcher waits under this name beside the running one until ApplySelfUpdate.
    private static string SelfUpdatePath => Path.Combine(AppContext.BaseDirectory, "VelnoVel.Launcher.update");

    private static readonly HttpClient Http = new();

    // Status texts name the file and how far the check is, in no language.
    public event EventHandler<string>? StatusChanged;
    // Overall and current file percent, each 0 to 100.
    public event EventHandler<(int Overall, int File)>? ProgressChanged;

    public async Task<FilesData?> GetFilesDataAsync(string url)
    {
        try
        {
            var root = XDocument.Parse(await Http.GetStringAsync(url)).Root!;
            if (root.Name != "files")
                return null;
            return new FilesData
            {
                Url = url,
                Files = root.Elements("file").Select(f => new GameFile
                {
                    Path = (string?)f.Attribute("path") ?? "",
                    Hash = (string?)f.Attribute("hash") ?? "",
                    Critical = (bool?)f.Attribute("critical") ?? false
                }).ToList()
            };
        }
        catch (Exception)
        {
            // Unreachable, an error status or not such a manifest.
            return null;
        }
    }

    public async Task<List<GameFile>> GetCriticalFilesToUpdateAsync(FilesData filesData, string installPath)
    {
        var filesToUpdate = new List<GameFile>();
        foreach (var file in filesData.Files.Where(f => f.Critical))
        {
            if (!await MatchesAsync(LocalPath(installPath, file), file.Hash))
                filesToUpdate.Add(file);
        }
        return filesToUpdate;
    }

    /// <summary>
    /// Checks every file and downloads the missing or different ones. A file that cannot be
    /// downloaded or still differs makes the result false; the others are still done.
    /// </summary>
    public async Task<bool> FullCheckAndUpdateAsync(FilesData filesData, string installPath, CancellationToken token)
    {
        var allMatch = true;
        var total = filesData.Files.Count;
        for (var i = 0; i < total; i++)
        {
            token.ThrowIfCancellationRequested();
            var file = filesData.Files[i];
            var localPath = LocalPath(installPath, file);
            var overall = i * 100 / total;
            StatusChanged?.Invoke(this, $"{file.Path} ({i + 1}/{total})");
            ProgressChanged?.Invoke(this, (overall, 0));

            if (await MatchesAsync(localPath, file.Hash))
                continue;
            try
            {
                await DownloadAsync(new Uri(new Uri(filesData.Url), file.Path), localPath, overall, token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Counted below: the file still differs.
            }
            allMatch &= await MatchesAsync(localPath, file.Hash);
        }
        ProgressChanged?.Invoke(this, (100, 100));
        return allMatch;
    }

    /// <summary>True when a launcher other than the running one was downloaded and matches the hash.</summary>
    public async Task<bool> CheckSelfUpdateAsync(LauncherUpdateInfo info)
    {
        try
        {
            if (await MatchesAsync(Environment.ProcessPath!, info.Hash))
                return false;
            await DownloadAsync(new Uri(info.Url), SelfUpdatePath, 0, CancellationToken.None);
            return await MatchesAsync(SelfUpdatePath, info.Hash);
        }
        catch (Exception)
        {
            // Any failure leaves the running launcher as it is.
            return false;
        }
    }

    /// <summary>
    /// Starts a hidden script that waits for this process to exit, moves the downloaded launcher
    /// over the running one and starts it again. Windows only; the caller then shuts the app down.
    /// </summary>
    public static void ApplySelfUpdate()
    {
        var launcherPath = Environment.ProcessPath!;
        var processId = Environment.ProcessId;
        var scriptPath = Path.Combine(Path.GetTempPath(), "VelnoVel.Launcher.update.cmd");
        File.WriteAllText(scriptPath,
            "@echo off\r\n" +
            ":wait\r\n" +
            $"tasklist /FI \"PID eq {processId}\" | find \" {processId} \" >nul && (timeout /t 1 /nobreak >nul & goto wait)\r\n" +
            $"move /y \"{SelfUpdatePath}\" \"{launcherPath}\" >nul\r\n" +
            $"start \"\" \"{launcherPath}\"\r\n");
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"\"{scriptPath}\"\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        });
    }

    private static string LocalPath(string installPath, GameFile file) =>
        Path.Combine(installPath, file.Path.Replace('/', Path.DirectorySeparatorChar));

    private static async Task<bool> MatchesAsync(string path, string hash)
    {
        if (!File.Exists(path))
            return false;
        await using var stream = File.OpenRead(path);
        var actual = Convert.ToHexString(await MD5.HashDataAsync(stream));
        return string.Equals(actual, hash, StringComparison.OrdinalIgnoreCase);
    }

    private async Task DownloadAsync(Uri url, string path, int overall, CancellationToken token)
    {
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var length = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync(token);
        await using var target = File.Create(path);
        var buffer = new byte[81920];
        long bytesRead = 0;
        int count;
        while ((count = await source.ReadAsync(buffer, token)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, count), token);
            bytesRead += count;
            if (length > 0)
                ProgressChanged?.Invoke(this, (overall, (int)(bytesRead * 100 / length.Value)));
        }
    }
}
