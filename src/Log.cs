/*
 * Appends plain timestamped lines to pulse.log in a Pulse folder under the user's local
 * application data. A write that fails is swallowed: the log never stops what it reports on.
 */
namespace Pulse.Core;

/// <summary>Pulse's own log file.</summary>
public static class Log
{
    private static readonly string File = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pulse", "pulse.log");

    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message, Exception? error = null) => Write("WARN", message, error);

    public static void Error(string message, Exception error) => Write("ERROR", message, error);

    private static void Write(string level, string message, Exception? error)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(File)!);
                System.IO.File.AppendAllText(File,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}{(error is null ? "" : " " + error)}{Environment.NewLine}");
            }
        }
        catch (Exception) { /* the log is not worth failing for */ }
    }
}
