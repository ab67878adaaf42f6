using Oblatix.ManicTime.Server.Mailing.Settings;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings;

public static class UserEmailReportSettingsExtensions
{
    /// <summary>
    /// Removes the email reports of the user and their states from the scope the updater writes to.
    /// Nothing is written when that scope holds no email reporting (reads would come from another
    /// scope, and writing them back would copy them here) or the user has no report. The caller commits.
    /// </summary>
    public static void CollectUserEmailReportGarbage(this IGlobalAppSettingsUpdater updater, int userId, ILogger logger)
    {
        if (!updater.GetAllRootKeys().Contains("emailReporting"))
            return;

        var reports = updater.GetEmailReportingReports();
        var removedIds = reports.Where(r => r.UserId == userId).Select(r => r.Id).ToHashSet();
        if (removedIds.Count == 0)
            return;

        updater.SetEmailReportingReports(reports.Where(r => !removedIds.Contains(r.Id)));
        updater.SetEmailReportingStateReports(updater.GetEmailReportingStateReports().Where(s => !removedIds.Contains(s.Id)));
        logger.LogInformation("Removed email reports {ReportIds} of deleted user {UserId}", string.Join(", ", removedIds), userId);
    }
}
