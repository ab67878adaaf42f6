using Oblatix.ManicTime.Server.Mailing.Settings;

namespace Oblatix.ManicTime.Server.Mailing.EmailReport;

/// <summary>
/// A report joined with its state (the state of the same Id, or none when it was never sent).
/// </summary>
public class EmailReportWithState(EmailReportingReport report, EmailReportingStateReport? state)
{
    public string Id => report.Id;
    public int? TeamId => report.TeamId;
    public int? UserId => report.UserId;
    public bool IsDailySelected => report.IsDailySelected;
    public bool IsWeeklySelected => report.IsWeeklySelected;
    public bool IsMonthlySelected => report.IsMonthlySelected;
    public bool IsAnnualSelected => report.IsAnnualSelected;
    public string[] Recipients => report.Recipients;
    public TimeOnly StartTime => report.StartTime;
    public EmailReportType EmailReportType => report.EmailReportType;
    public int OvertimeThreshold => report.OvertimeThreshold;
    public DateTime? WeeklyLastSend => state?.WeeklyLastSend;
    public DateTime? MonthlyLastSend => state?.MonthlyLastSend;
    public DateTime? AnnualLastSend => state?.AnnualLastSend;
}
