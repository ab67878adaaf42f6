/*
 * A log entry whose message records that the application stopped.
 */
namespace Oblatix.ManicTime.Shared.Logging.LogEntries;

public class ApplicationStopLogEntry
{
    public string Message => "Application stopped.";
}
