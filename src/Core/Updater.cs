/*
 * Keeps an install folder matching a manifest served over HTTP. FetchManifestAsync reads
 * manifest.json from the base server, or from the fallback if that fails, and remembers which one
 * answered; later downloads come from that server. SyncAsync checks each listed file by size and
 * SHA-256, reusing hashes cached in .innovation/state.json while size and write time still match.
 * It downloads the rest through a temp file that must match size and hash before it replaces the
 * old file, deletes unlisted files outside preserved paths, and rewrites the state. Files another
 * program holds are skipped and counted in BusyFiles instead of failing the sync.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Innovation.Launcher.Core;

/// <summary>
/// SyncAsync reports these phases in this order, one pass each.
/// </summary>
public enum UpdatePhase { Verifying, Downloading, Cleaning }

/// <summary>
/// Скачивает манифест и приводит папку установки в соответствие с ним.
/// </summary>
public sealed class Updater(string baseUrl, string? fallbackUrl)
{
    /// <summary>
    /// One client is shared by every Updater instance, so connections are reused across calls.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Used only when writing state.json; reading it uses default options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Kept apart from _url so every manifest fetch tries the base server first, even after the
    /// fallback has answered once.
    /// </summary>
    private readonly string _baseUrl = baseUrl;

    // The server that answered the manifest request; files come from it too.
    private string _url = baseUrl;

    /// <summary>Files of the last sync that another program held, left as they were.</summary>
    public int BusyFiles { get; private set; }

    /// <summary>
    /// The base server is tried first. Any failure other than cancellation is retried once against
    /// the fallback when one was given. The fallback's own exception then reaches the caller, and
    /// with no fallback the base server's exception does.
    /// </summary>
    public async Task<Manifest> FetchManifestAsync(CancellationToken ct)
    {
        try
        {
            return await FetchManifestAsync(_baseUrl, ct);
        }
        catch (Exception ex) when (fallbackUrl != null && !ct.IsCancellationRequested)
        {
            Log.Write($"Основной сервер недоступен, пробую резервный: {ex.Message}");
            return await FetchManifestAsync(fallbackUrl, ct);
        }
    }

    private async Task<Manifest> FetchManifestAsync(string url, CancellationToken ct)
    {
        var manifest = await Http.GetFromJsonAsync<Manifest>(url + "manifest.json", ct)
            ?? throw new InvalidDataException("Пустой манифест");
        // Set only after a manifest parsed, so a server that failed never becomes the download
        // source.
        _url = url;
        return manifest;
    }

    /// <summary>Проверяет, докачивает и чистит файлы; возвращает число скачанных файлов.</summary>
    public async Task<int> SyncAsync(Manifest manifest, string installDir, bool fullVerify,
        IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        // The count covers only this call.
        BusyFiles = 0;
        string stateDir = Path.Combine(installDir, ".innovation");
        string statePath = Path.Combine(stateDir, "state.json");
        // Created up front because the state file and the download temp file both live here.
        Directory.CreateDirectory(stateDir);
        // A missing state file, or one holding JSON null, gives an empty state, so every present
        // file is hashed in full.
        var old = File.Exists(statePath)
            ? JsonSerializer.Deserialize<InstallState>(File.ReadAllText(statePath)) ?? new InstallState()
            : new InstallState();
        // Built fresh: only files verified or downloaded in this run get entries, so files dropped
        // from the manifest vanish from the state.
        var state = new InstallState { Version = manifest.Version };

        // Проверка: файл, чьи размер и время совпали с state.json, берётся как есть
        var todo = new List<ManifestFile>();
        for (int i = 0; i < manifest.Files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var f = manifest.Files[i];
            // The count of finished files lags by one, because it is reported before file i is
            // checked.
            progress.Report(new UpdateProgress(UpdatePhase.Verifying, i, manifest.Files.Count, 0, 0, 0, f.Path));
            // A manifest path leading outside installDir throws here and aborts the sync before
            // any download.
            var info = new FileInfo(SafePath(installDir, f.Path));
            StateEntry? entry = null;
            // A missing file, or one whose size differs from the manifest, is not hashed at all
            // and goes straight to the download list.
            if (info.Exists && info.Length == f.Size)
            {
                long ticks = info.LastWriteTimeUtc.Ticks;
                // The cached entry is reused only when size and write-time ticks both equal the
                // stored ones and fullVerify is off. An edit that keeps the size and restores the
                // time therefore passes unnoticed until a full verify.
                entry = !fullVerify && old.Files.TryGetValue(f.Path, out var known) &&
                        known.Size == info.Length && known.MTimeTicks == ticks
                    ? known
                    : new StateEntry { Size = info.Length, MTimeTicks = ticks, Hash = await HashAsync(info.FullName, ct) };
            }
            // The hash comparison ignores case, because HashAsync writes lowercase hex while
            // manifest hashes may be in either case.
            if (entry != null && entry.Hash.Equals(f.Hash, StringComparison.OrdinalIgnoreCase)) state.Files[f.Path] = entry;
            else todo.Add(f);
        }

        // Загрузка: во временный файл, проверка размера и хеша, затем на место
        int fetched = 0;
        long bytesTotal = todo.Sum(f => f.Size), bytesDone = 0;
        var clock = Stopwatch.StartNew();
        // Speed is bytes per second since the download phase began. The 0.001 s floor avoids
        // dividing by zero at the start; 5,000,000 bytes after 2.5 s gives 2,000,000.
        UpdateProgress Downloading(int done, string current) => new(UpdatePhase.Downloading, done, todo.Count,
            bytesDone, bytesTotal, bytesDone / Math.Max(clock.Elapsed.TotalSeconds, 0.001), current);
        progress.Report(Downloading(0, ""));
        // One temp file is reused for every download. It sits inside .innovation, so cleaning
        // never removes it.
        string tmp = Path.Combine(stateDir, "download.tmp");
        for (int i = 0; i < todo.Count; i++)
        {
            var f = todo[i];
            string dest = SafePath(installDir, f.Path);
            // Each '/'-separated segment is escaped on its own, so the slashes survive: "data/my
            // file.txt" becomes "data/my%20file.txt".
            string url = _url + string.Join('/', f.Path.Split('/').Select(Uri.EscapeDataString));
            // Remembers the bytes done before this file, so the per-file count n from the callback
            // becomes an overall total.
            long start = bytesDone;
            // A size or hash mismatch throws and aborts the whole sync. state.json is then not
            // rewritten, and the previous one stays.
            if (!await DownloadAsync(url, tmp, f.Size, f.Hash,
                    n => { bytesDone = start + n; progress.Report(Downloading(i, f.Path)); }, ct))
                throw new InvalidDataException($"Файл {f.Path} скачан с ошибкой: не совпал размер или хеш");
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // If the target is held, the old file stays, gets no state entry, and is not counted
            // as fetched.
            if (TryOrCountBusy(() => File.Move(tmp, dest, overwrite: true)))
            {
                var info = new FileInfo(dest);
                // The new write time is stored so the next quick check matches. The manifest hash
                // can be stored because DownloadAsync already checked the bytes against it.
                state.Files[f.Path] = new StateEntry { Size = info.Length, MTimeTicks = info.LastWriteTimeUtc.Ticks, Hash = f.Hash };
                fetched++;
            }
            // Progress callbacks are throttled and may miss the last bytes, so the total is set to
            // the full file size here.
            bytesDone = start + f.Size;
            progress.Report(Downloading(i + 1, f.Path));
        }
        // Removes a temp file left behind by a held target. Deleting a path that does not exist
        // does not throw.
        File.Delete(tmp);

        // Очистка: удаляем то, чего нет в манифесте, кроме .innovation и "preserve"
        progress.Report(new UpdateProgress(UpdatePhase.Cleaning, 0, 0, 0, 0, 0, ""));
        var listed = manifest.Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Preserve entries are normalized to '/' with no outer slashes. ".innovation" is added so
        // the state and temp files survive cleaning.
        var keep = manifest.Preserve.Select(p => p.Replace('\\', '/').Trim('/')).Append(".innovation").ToList();
        // The listing is copied to a list first, so deleting files does not disturb the
        // enumeration.
        foreach (string file in Directory.EnumerateFiles(installDir, "*", SearchOption.AllDirectories).ToList())
        {
            string rel = Path.GetRelativePath(installDir, file).Replace('\\', '/');
            // An entry keeps itself and anything under it: "saves" keeps "saves/slot1" but not
            // "savesold/x", thanks to the added "/". Only files are deleted; emptied folders
            // remain.
            if (listed.Contains(rel) || keep.Any(k => rel.Equals(k, StringComparison.OrdinalIgnoreCase) ||
                    rel.StartsWith(k + "/", StringComparison.OrdinalIgnoreCase))) continue;
            TryOrCountBusy(() => File.Delete(file));
        }

        // Written last, so the state is only replaced after all three phases finish.
        File.WriteAllText(statePath, JsonSerializer.Serialize(state, Json));
        // Busy files are left out, so the result can be smaller than the number of files that
        // needed downloading.
        return fetched;
    }

    /// <summary>Скачивает новый лаунчер во временный файл; null, если он не совпал с манифестом.</summary>
    public async Task<string?> StageLauncherUpdateAsync(LauncherInfo info, CancellationToken ct)
    {
        // A fixed path, so each call overwrites the previous staged file.
        string tmp = Path.Combine(Path.GetTempPath(), "innovation_launcher.new");
        // The launcher comes from the server that answered the manifest. HTTP errors throw instead
        // of giving null.
        if (await DownloadAsync(_url + info.File, tmp, info.Size, info.Hash, _ => { }, ct)) return tmp;
        Log.Write($"Лаунчер {info.Version}: не совпал размер или хеш");
        File.Delete(tmp);
        return null;
    }

    /// <summary>Полный путь внутри root; путь, уводящий наружу, — ошибка.</summary>
    public static string SafePath(string root, string relative)
    {
        // GetFullPath resolves ".." segments. An absolute relative replaces root in Combine and so
        // fails the check unless it lies inside root.
        string full = Path.GetFullPath(Path.Combine(root, relative));
        // The trailing separator stops root "C:\game" from accepting "C:\game2\x". It also rejects
        // root itself, as with relative "" or ".".
        string prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Путь вне папки установки: {relative}");
        return full;
    }

    /// <summary>candidate новее current по номерам версии: 1.2.10 новее 1.2.9.</summary>
    public static bool IsNewer(string candidate, string current)
    {
        int[] a = VersionParts(candidate), b = VersionParts(current);
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    private static int[] VersionParts(string version) =>
        version.Split('.').Select(s => int.TryParse(s, out int n) ? n : 0).ToArray();

    /// <summary>Скачивает url в path, хешируя на лету; true, если размер и хеш совпали.</summary>
    private static async Task<bool> DownloadAsync(string url, string path, long size, string hash,
        Action<long> onBytes, CancellationToken ct)
    {
        // Reads headers only, so the body is streamed to disk rather than buffered in memory;
        // non-success codes throw on the next line.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // The hash is computed while writing, so the file is never read back.
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long total = 0;
        // Both streams close at the end of this block, before the result is returned, so the
        // caller can move the file.
        await using (var src = await response.Content.ReadAsStreamAsync(ct))
        await using (var dst = File.Create(path))
        {
            var buffer = new byte[81920];
            long reported = Environment.TickCount64;
            int n;
            while ((n = await src.ReadAsync(buffer, ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                sha.AppendData(buffer, 0, n);
                total += n;
                // Reports at most once per 200 ms, and nothing at the end of the stream.
                if (Environment.TickCount64 - reported >= 200)
                {
                    reported = Environment.TickCount64;
                    onBytes(total);
                }
            }
        }
        // The size is checked first. ToHexString gives uppercase, so the hash comparison ignores
        // case.
        return total == size && Convert.ToHexString(sha.GetHashAndReset()).Equals(hash, StringComparison.OrdinalIgnoreCase);
    }

    private static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        // Lowercase hex, the form stored in state.json.
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).ToLowerInvariant();
    }

    /// <summary>Runs a file operation; a file held by another program is skipped and counted.</summary>
    private bool TryOrCountBusy(Action action)
    {
        // Access denied and other IO errors count as busy. File or directory not found is not
        // caught and reaches the caller, as does any other exception.
        try
        {
            action();
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException ||
                                   ex is IOException and not FileNotFoundException and not DirectoryNotFoundException)
        {
            Log.Write($"Файл занят: {ex.Message}");
            BusyFiles++;
            return false;
        }
    }
}
