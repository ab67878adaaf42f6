using System.Globalization;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Appends log lines to "server.log" in the logs folder; the folder and file are made on the first
/// write.
/// </summary>
public class FileLoggerWriter
{
    private readonly object _syncRoot = new();

    public FileLoggerWriter(string logsDir)
    {
        FilePath = Path.Combine(logsDir, "server.log");
    }

    public string FilePath { get; }

    public void Write(string level, string message)
    {
        var line = $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} {level} {message}{Environment.NewLine}";
        lock (_syncRoot)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.AppendAllText(FilePath, line);
        }
    }
}
