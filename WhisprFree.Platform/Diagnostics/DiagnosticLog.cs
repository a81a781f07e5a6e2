namespace WhisprFree.Platform.Diagnostics;

/// <summary>
/// A plain text trace in %LOCALAPPDATA%\WhisprFree\diagnostic.log, one timestamped line per event,
/// started afresh on every launch so it only ever tells about the current run.
///
/// Written from the hook thread, the UI thread and pool threads, often from catch blocks, so
/// writes are serialised and a failing write is swallowed: logging must never break the app.
/// </summary>
public static class DiagnosticLog
{
    private static readonly object Gate = new();

    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WhisprFree", "diagnostic.log");

    /// <summary>Empties the log, so a new run starts with a fresh file.</summary>
    public static void Reset() => Append(null);

    /// <summary>Appends one line with the local time and the writing thread's id.</summary>
    public static void Write(string message)
        => Append($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.CurrentManagedThreadId}] {message}{Environment.NewLine}");

    private static void Append(string? line)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                if (line is null) File.WriteAllText(LogPath, string.Empty);
                else File.AppendAllText(LogPath, line);
            }
        }
        catch
        {
            // A locked or read-only log loses this line rather than throwing into the caller.
        }
    }
}
