using System.Text.Json.Serialization;

namespace Innovation.Launcher.Core;

/// <summary>
/// Манифест обновлений: версия, команда запуска и список файлов.
/// </summary>
public sealed class Manifest
{
    [JsonPropertyName("name")] public string Name { get; set; } = "Innovation";

    [JsonPropertyName("version")] public string Version { get; set; } = "";

    [JsonPropertyName("launch")] public LaunchInfo Launch { get; set; } = new();

    [JsonPropertyName("preserve")] public List<string> Preserve { get; set; } = [];

    /// <summary>Версия самого лаунчера; если в ней новее — он обновляется</summary>
    [JsonPropertyName("launcher")] public LauncherInfo? Launcher { get; set; }

    [JsonPropertyName("files")] public List<ManifestFile> Files { get; set; } = [];
}

/// <summary>Файл игры: путь относительно папки установки, размер и хеш.</summary>
public sealed class ManifestFile
{
    /// <summary>
    /// Path relative to the install folder; it goes through Updater.SafePath before use.
    /// </summary>
    [JsonPropertyName("p")] public string Path { get; set; } = "";
    [JsonPropertyName("s")] public long Size { get; set; }

    [JsonPropertyName("h")] public string Hash { get; set; } = "";
}

/// <summary>Запись о проверенном файле: размер, время изменения и хеш.</summary>
public sealed class StateEntry
{
    [JsonPropertyName("s")] public long Size { get; set; }
    [JsonPropertyName("t")] public long MTimeTicks { get; set; }
    [JsonPropertyName("h")] public string Hash { get; set; } = "";
}

public sealed class LaunchInfo
{
    /// <summary>
    /// Default used when the manifest omits "launch"; the settings take the value from every
    /// fetched manifest.
    /// </summary>
    [JsonPropertyName("exe")] public string Exe { get; set; } = "system/Game.exe";
    [JsonPropertyName("args")] public string Args { get; set; } = "";
}

/// <summary>
/// Последняя версия лаунчера и файл для его обновления.
/// </summary>
public sealed class LauncherInfo
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("file")] public string File { get; set; } = "";
    [JsonPropertyName("s")] public long Size { get; set; }
    [JsonPropertyName("h")] public string Hash { get; set; } = "";
}

public sealed class InstallState
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    /// <summary>
    /// Keys are compared ignoring case to match Windows file names, so paths differing only in case
    /// map to one entry.
    /// </summary>
    // Populate keeps the comparer when state.json is loaded.
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    [JsonPropertyName("files")] public Dictionary<string, StateEntry> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
