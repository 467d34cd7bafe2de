/*
 * Holds the launcher's settings, stored as indented JSON in a per-user local application data
 * folder, plus an immutable progress value for updates. Load falls back to default settings when
 * the file is missing, unreadable or holds a JSON null. Save writes the whole object back. Two
 * static resolvers build server base URLs from several sources, always ending them with a slash so
 * relative paths can be appended.
 */
using System.Reflection;
using System.Text.Json;

namespace Innovation.Launcher.Core;

/// <summary>
/// Each property is redeclared with an init accessor and seeded from its same-named constructor
/// parameter, so copies can be changed with a with expression.
/// </summary>
public readonly record struct UpdateProgress(UpdatePhase Phase, int FilesDone, int FilesTotal, long BytesDone,
    long BytesTotal, double SpeedBytesPerSec, string Current)
{
    public UpdatePhase Phase { get; init; } = Phase;
    public int FilesDone { get; init; } = FilesDone;
    public int FilesTotal { get; init; } = FilesTotal;
    public long BytesDone { get; init; } = BytesDone;
    public long BytesTotal { get; init; } = BytesTotal;
    public double SpeedBytesPerSec { get; init; } = SpeedBytesPerSec;
    public string Current { get; init; } = Current;
}

/// <summary>
/// Launcher settings, persisted as launcher.json in the launcher's data folder.
/// </summary>
public sealed class Settings
{
    /// <summary>
    /// Only Save uses these options; Load reads with the defaults.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Log also writes into this folder.
    /// </summary>
    public static string DataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Innovation");

    private static string FilePath => Path.Combine(DataDir, "launcher.json");

    public static string LogPath => Path.Combine(DataDir, "launcher.log");

    public string InstallDir { get; set; } = "";

    public string LaunchExe { get; set; } = "system/Game.exe"; // relative to the install dir
    public string LaunchArgs { get; set; } = "";
    public string InstalledVersion { get; set; } = "";

    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A file containing just null deserializes to null, so defaults are used instead.
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
            }
        }
        catch (Exception ex)
        {
            // Read and parse errors are logged and swallowed, so startup continues with default
            // settings.
            Log.Write($"Не удалось прочитать настройки: {ex.Message}");
        }

        return new Settings();
    }

    public void Save()
    {
        // Unlike Load, failures here are not caught and reach the caller.
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>Fallback CDN base url baked into the build (AssemblyMetadata FallbackUrl), or null
    /// when this build has none.</summary>
    public static string? ResolveFallbackUrl()
    {
        var meta = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(static a => a.Key == "FallbackUrl")?.Value;
        if (string.IsNullOrWhiteSpace(meta))
        {
            return null;
        }
        // For example "a/b" becomes "a/b/", while "a/b/" is returned unchanged.
        return meta.EndsWith('/') ? meta : meta + "/";
    }

    /// <summary>Base url resolution order:
    /// env INNOVATION_URL → launcher.config.json beside the exe → BaseUrl baked in at build time
    /// (AssemblyMetadata) → built-in localhost default, so this never returns null.</summary>
    public static string ResolveBaseUrl()
    {
        var url = Environment.GetEnvironmentVariable("INNOVATION_URL");
        // Each later source is tried only while the URL is still null, empty or whitespace.
        if (string.IsNullOrWhiteSpace(url))
        {
            var cfg = Path.Combine(AppContext.BaseDirectory, "launcher.config.json");
            if (File.Exists(cfg))
            {
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(cfg));
                    // A non-string baseUrl makes GetString throw, which the catch logs before
                    // moving on to the next source.
                    if (doc.RootElement.TryGetProperty("baseUrl", out var el))
                        url = el.GetString();
                }
                catch (Exception ex) { Log.Write($"launcher.config.json: {ex.Message}"); }
            }
        }
        if (string.IsNullOrWhiteSpace(url))
        {
            url = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(static a => a.Key == "BaseUrl")?.Value;
        }
        if (string.IsNullOrWhiteSpace(url)) url = "http://127.0.0.1:8080/"; // built-in default
        return url.EndsWith('/') ? url : url + "/";
    }
}
