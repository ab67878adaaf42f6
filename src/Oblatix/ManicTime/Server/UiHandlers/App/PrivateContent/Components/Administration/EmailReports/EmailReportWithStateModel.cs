/*
 * Maps a mailing-layer email report, including its last-send timestamps, into the flat record
 * returned to the administration UI. Most fields are copied as they are, and only the start time
 * and the report type are converted.
 */
using Oblatix.ManicTime.Server.Mailing;
using Oblatix.ManicTime.Server.Mailing.EmailReport;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

public record EmailReportWithStateModel(
    string Id,
    int? TeamId,
    int? UserId,
    bool IsDailySelected,
    bool IsWeeklySelected,
    bool IsMonthlySelected,
    bool IsAnnualSelected,
    string[] Recipients,
    string StartTime,
    EmailReportTypeModel EmailReportType,
    int OvertimeThreshold,
    DateTime? WeeklyLastSend,
    DateTime? MonthlyLastSend,
    DateTime? AnnualLastSend)
{
    /// <summary>
    /// Null input yields null, which is why the return type is nullable.
    /// </summary>
    public static EmailReportWithStateModel? FromEmailReportWithState(EmailReportWithState? emailReportWithState)
    {
        if (emailReportWithState is null)
        {
            return null;
        }

        // StartTime becomes its ToString() text and EmailReportType goes through ToResponseEnum.
        // Recipients is the same array reference as the source, so a change to one is seen by the
        // other.
        return new EmailReportWithStateModel(
            Id: emailReportWithState.Id,
            TeamId: emailReportWithState.TeamId,
            UserId: emailReportWithState.UserId,
            IsDailySelected: emailReportWithState.IsDailySelected,
            IsWeeklySelected: emailReportWithState.IsWeeklySelected,
            IsMonthlySelected: emailReportWithState.IsMonthlySelected,
            IsAnnualSelected: emailReportWithState.IsAnnualSelected,
            Recipients: emailReportWithState.Recipients,
            StartTime: emailReportWithState.StartTime.ToString(),
            EmailReportType: emailReportWithState.EmailReportType.ToResponseEnum(),
            OvertimeThreshold: emailReportWithState.OvertimeThreshold,
            WeeklyLastSend: emailReportWithState.WeeklyLastSend,
            MonthlyLastSend: emailReportWithState.MonthlyLastSend,
            AnnualLastSend: emailReportWithState.AnnualLastSend);
    }
}
