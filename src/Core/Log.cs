namespace Innovation.Launcher.Core;

/// <summary>tiny append-only log next to launcher.json.</summary>
public static class Log
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            // The lock serializes writers within this process, so concurrent lines don't
            // interleave.
            lock (Gate)
            {
                // Recreate the folder on each write, since logging can happen before Save.
                Directory.CreateDirectory(Settings.DataDir);
                File.AppendAllText(Settings.LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            /* logging must never take down the launcher */
        }
    }
}
