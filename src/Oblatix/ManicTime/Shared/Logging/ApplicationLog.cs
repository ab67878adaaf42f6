using System.Globalization;
using Oblatix.ManicTime.Shared.Logging.LogEntries;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// The application's own log; it writes through the FileLoggerWriter given at start, and writes
/// nothing before that.
/// </summary>
public static class ApplicationLog
{
    public static FileLoggerWriter? Writer { get; private set; }

    public static void Initialize(FileLoggerWriter writer) => Writer = writer;

    public static void WriteInfo(string message, params object[] args) =>
        Writer?.Write("INFO", args.Length == 0 ? message : string.Format(CultureInfo.InvariantCulture, message, args));

    public static void WriteInfo(ApplicationStopLogEntry logEntry) => Writer?.Write("INFO", logEntry.Message);

    public static void WriteError(Exception exception) => Writer?.Write("ERROR", exception.ToString());
}
