/*
 * Removes one email report, by id, from the application settings. After an authorization check it
 * opens a settings updater and drops the matching entry from both the report list and the report
 * state list. It then commits, and the updater is disposed whether or not the commit is reached.
 */
using Oblatix.ManicTime.Server.Mailing.Settings;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

[UiRequest(UiRequestAccess.Private)]
public record DeleteMailReportRequest(string MailReportId) : IRequest<Unit>;

public class DeleteMailReportRequestHandler(
    GlobalAppSettings appSettings,
    IAuthorizationTokenAccessor authorizationTokenAccessor,
    IMultitenancySettings multitenancySettings) : IRequestHandler<DeleteMailReportRequest, Unit>
{
    public async Task<Unit> Handle(DeleteMailReportRequest request, CancellationToken cancellationToken)
    {
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditEmailReportsSettings);

        // A null or empty id returns without touching settings, but only after the authorization
        // check above has passed.
        if (string.IsNullOrEmpty(request.MailReportId))
        {
            return Unit.Value;
        }

        // With multitenancy enabled the default updater is used; otherwise the global-scope
        // updater is used.
        var updater = multitenancySettings.Enabled ? await appSettings.GetUpdaterAsync(cancellationToken) : await appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);

        try
        {
            var emailReportReports = updater.GetEmailReportingReports()
                .Where(a => a.Id != request.MailReportId)
                .ToArray();

            updater.SetEmailReportingReports(emailReportReports);

            // The state list is filtered by the same id so that no state entry remains for the
            // removed report. An unknown id leaves both lists unchanged yet still commits.
            var emailReportStateReports = updater.GetEmailReportingStateReports()
                .Where(a => a.Id != request.MailReportId)
                .ToArray();

            updater.SetEmailReportingStateReports(emailReportStateReports);

            await updater.CommitAsync(cancellationToken);

            return Unit.Value;
        }
        finally
        {
            updater?.Dispose();
        }
    }
}
