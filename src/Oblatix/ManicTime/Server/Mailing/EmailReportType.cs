namespace Oblatix.ManicTime.Server.Mailing;

/// <summary>
/// What an email report shows: the time worked, or the overtime past the report's threshold.
/// </summary>
public enum EmailReportType
{
    WorkTime,
    Overtime
}
