/*
 * Runs Updater end to end against the update server stub on loopback. Each test instance gets
 * fresh temp server and install folders, filled by the constructor, and Dispose closes every
 * listener it started and deletes both folders. The stub rebuilds the manifest on each request, so
 * tests change the server folder between syncs and refetch to simulate a new release.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Innovation.Launcher.Core;
using Innovation.Launcher.Stubs;

namespace Innovation.Launcher.Tests;

/// <summary>Updater as MainWindow calls it, against the update server stand-in on loopback.</summary>
public sealed class UpdaterTests : IDisposable
{
    private readonly string _server = TempDir();
    private readonly string _install = TempDir();
    private readonly List<HttpListener> _listeners = [];

    public UpdaterTests()
    {
        // launcher.exe is named as the launcher file, so the stub reports it as the launcher and
        // not as a game file; "saves" is the preserved folder.
        File.WriteAllText(Path.Combine(_server, "release.json"),
            """{ "version": "2.0", "preserve": ["saves"], "launcher": { "version": "1.2.10", "file": "launcher.exe" } }""");
        Put("system/Game.exe", "game");
        Put("data/a.txt", "alpha");
        Put("launcher.exe", "new launcher");
    }

    public void Dispose()
    {
        _listeners.ForEach(l => l.Close());
        Directory.Delete(_server, true);
        Directory.Delete(_install, true);
    }

    [Fact]
    public async Task InstallFetchesEveryFileAndWritesState()
    {
        var (updater, manifest) = await ConnectAsync();

        // Two files are fetched, Game.exe and a.txt; launcher.exe and release.json are not in the
        // file list.
        Assert.Equal(2, await SyncAsync(updater, manifest, fullVerify: false));
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(_install, "data", "a.txt")));
        Assert.Equal("game", File.ReadAllText(Path.Combine(_install, "system", "Game.exe")));
        Assert.Contains("\"2.0\"", File.ReadAllText(Path.Combine(_install, ".innovation", "state.json")));
    }

    [Fact]
    public async Task UpdateFetchesChangesOnlyRemovesDroppedKeepsPreserved()
    {
        var (updater, manifest) = await ConnectAsync();
        await SyncAsync(updater, manifest, fullVerify: false);
        // Next release: a.txt changes, Game.exe leaves the manifest, and saves/slot1 exists only
        // in the install folder.
        Put("data/a.txt", "alpha 2");
        File.Delete(Path.Combine(_server, "system", "Game.exe"));
        Directory.CreateDirectory(Path.Combine(_install, "saves"));
        File.WriteAllText(Path.Combine(_install, "saves", "slot1"), "mine");

        // Only a.txt is downloaded; Game.exe is deleted as unlisted, and slot1 survives through
        // the "saves" preserve entry.
        Assert.Equal(1, await SyncAsync(updater, await updater.FetchManifestAsync(default), fullVerify: false));
        Assert.Equal("alpha 2", File.ReadAllText(Path.Combine(_install, "data", "a.txt")));
        Assert.False(File.Exists(Path.Combine(_install, "system", "Game.exe")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(_install, "saves", "slot1")));
    }

    [Fact]
    public async Task FullVerifyRepairsWhatTheQuickCheckTrusts()
    {
        var (updater, manifest) = await ConnectAsync();
        await SyncAsync(updater, manifest, fullVerify: false);
        string file = Path.Combine(_install, "data", "a.txt");
        var time = File.GetLastWriteTimeUtc(file);
        // "ALPHA" has the same 5 bytes of length as "alpha", and the write time is restored, so
        // the quick check reuses the cached hash and fetches 0. The full verify rehashes the file
        // and fetches 1.
        File.WriteAllText(file, "ALPHA");
        File.SetLastWriteTimeUtc(file, time);

        Assert.Equal(0, await SyncAsync(updater, manifest, fullVerify: false));
        Assert.Equal(1, await SyncAsync(updater, manifest, fullVerify: true));
        Assert.Equal("alpha", File.ReadAllText(file));
    }

    [Fact]
    public async Task FallbackServesWhenTheBaseIsDown()
    {
        // FreePort closes its listener before returning, so nothing answers on this port and
        // connecting fails.
        string down = $"http://127.0.0.1:{FreePort()}/";
        var updater = new Updater(down, StartServer());

        Assert.Equal(2, await SyncAsync(updater, await updater.FetchManifestAsync(default), fullVerify: false));
        // With both URLs down, the fallback's HttpRequestException reaches the caller.
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => new Updater(down, down).FetchManifestAsync(default));
    }

    [Fact]
    public async Task StagesTheLauncherOnlyWhenItMatches()
    {
        var (updater, manifest) = await ConnectAsync();

        string? staged = await updater.StageLauncherUpdateAsync(manifest.Launcher!, default);
        Assert.Equal("new launcher", File.ReadAllText(staged!));
        // 64 hex digits, the length of a SHA-256 hash, that the downloaded file will not match, so
        // staging gives null.
        manifest.Launcher!.Hash = new string('0', 64);
        Assert.Null(await updater.StageLauncherUpdateAsync(manifest.Launcher, default));
    }

    [Fact]
    public void SafePathRefusesPathsOutsideTheFolder()
    {
        Assert.Equal(Path.Combine(_install, "data", "a.txt"), Updater.SafePath(_install, "data/a.txt"));
        Assert.Throws<InvalidDataException>(() => Updater.SafePath(_install, "../outside.txt"));
        // An absolute path to another folder is refused as well as a ".." escape.
        Assert.Throws<InvalidDataException>(() => Updater.SafePath(_install, _server));
    }

    [Fact]
    public void IsNewerComparesVersionNumbers()
    {
        Assert.True(Updater.IsNewer("1.2.10", "1.2.9"));
        Assert.False(Updater.IsNewer("1.2.9", "1.2.10"));
        // A trailing zero part does not make a version newer.
        Assert.False(Updater.IsNewer("1.0.0.0", "1.0.0"));
    }

    [Fact]
    public void BaseUrlComesFromInnovationUrlEndedWithSlash()
    {
        // The variable is process-wide, so it is cleared in finally to keep other tests
        // unaffected.
        Environment.SetEnvironmentVariable("INNOVATION_URL", "http://localhost:5000/game");
        try
        {
            Assert.Equal("http://localhost:5000/game/", Settings.ResolveBaseUrl());
        }
        finally
        {
            Environment.SetEnvironmentVariable("INNOVATION_URL", null);
        }
    }

    private async Task<(Updater, Manifest)> ConnectAsync()
    {
        // No fallback, so any manifest failure surfaces directly.
        var updater = new Updater(StartServer(), null);
        return (updater, await updater.FetchManifestAsync(default));
    }

    private string StartServer()
    {
        int port = FreePort();
        _listeners.Add(UpdateServer.Start(port, _server));
        return $"http://127.0.0.1:{port}/";
    }

    /// <summary>
    /// A progress object with no handler and no cancellation.
    /// </summary>
    private Task<int> SyncAsync(Updater updater, Manifest manifest, bool fullVerify) =>
        updater.SyncAsync(manifest, _install, fullVerify, new Progress<UpdateProgress>(), default);

    private void Put(string path, string text)
    {
        string file = Path.Combine(_server, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }

    private static int FreePort()
    {
        // Port 0 lets the OS choose a free port. The socket is released on return, so the stub
        // server can bind that port.
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }

    private static string TempDir() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "innovation-" + Guid.NewGuid().ToString("N"))).FullName;
}
