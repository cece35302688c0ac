namespace CalveVel.WinUI.Services;

/// <summary>Plain-text log beside settings.json, started anew each session.</summary>
public static class DebugLog
{
    private static readonly object Gate = new();

    public static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalveVel.WinUI3", "debug.log");

    public static void StartSession() => Log("App", "Session started", append: false);

    public static void Write(string category, string message) => Log(category, message, append: true);

    private static void Log(string category, string message, bool append)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{category}] {message}{Environment.NewLine}";
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                if (append) File.AppendAllText(FilePath, line);
                else File.WriteAllText(FilePath, line);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
