using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Mailing.Settings;

/// <summary>
/// A report mailed to its recipients for a team or a user, on the selected periods, from StartTime on.
/// </summary>
public record EmailReportingReport(
    string Id,
    int? TeamId,
    int? UserId,
    bool IsDailySelected,
    bool IsWeeklySelected,
    bool IsMonthlySelected,
    bool IsAnnualSelected,
    string[] Recipients,
    TimeOnly StartTime,
    EmailReportType EmailReportType,
    int OvertimeThreshold);

/// <summary>
/// When the report with the same Id was last sent, per period.
/// </summary>
public record EmailReportingStateReport(string Id, DateTime? WeeklyLastSend, DateTime? MonthlyLastSend, DateTime? AnnualLastSend);

public static class EmailReportingSettingsExtensions
{
    private const string ReportsKey = "emailReporting.reports";
    private const string StateReportsKey = "emailReporting.stateReports";

    public static EmailReportingReport[] GetEmailReportingReports(this IGlobalAppSettingsUpdater updater) =>
        updater.Get<EmailReportingReport[]>(ReportsKey) ?? [];

    public static void SetEmailReportingReports(this IGlobalAppSettingsUpdater updater, IEnumerable<EmailReportingReport> reports) =>
        updater.Set(ReportsKey, reports.ToArray());

    public static EmailReportingStateReport[] GetEmailReportingStateReports(this IGlobalAppSettingsUpdater updater) =>
        updater.Get<EmailReportingStateReport[]>(StateReportsKey) ?? [];

    public static void SetEmailReportingStateReports(this IGlobalAppSettingsUpdater updater, IEnumerable<EmailReportingStateReport> reports) =>
        updater.Set(StateReportsKey, reports.ToArray());
}
