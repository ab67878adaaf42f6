/*
 * Lists the email reports with their last-sent state. With multitenancy on, it reads through the
 * current user context's scope, falling back to global. Otherwise it reads the global scope only.
 */
using Oblatix.ManicTime.Server.Mailing.EmailReport;
using Oblatix.ManicTime.Server.Mailing.Settings;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Multitenancy;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

/// <summary>
/// The email reports, each with its state (when it was last sent), read from the scope that
/// DeleteMailReportRequestHandler edits.
/// </summary>
public class GetMailingSettingsRequestHandler(
    GlobalAppSettings appSettings,
    IAuthorizationTokenAccessor authorizationTokenAccessor,
    IMultitenancySettings multitenancySettings) : IRequestHandler<GetMailingSettingsRequest, GetMailingSettingsResponse>
{
    public async Task<GetMailingSettingsResponse> Handle(GetMailingSettingsRequest request, CancellationToken cancellationToken)
    {
        // Throws unless the token holds the right, before any settings are read.
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditEmailReportsSettings);

        // An updater is taken only for reading; it still holds the settings lock until disposed,
        // so this waits behind writers even though nothing is committed.
        using var updater = multitenancySettings.Enabled ? await appSettings.GetUpdaterAsync(cancellationToken) : await appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);
        var states = updater.GetEmailReportingStateReports();

        // A report with no state of the same id is paired with a null state.
        return new GetMailingSettingsResponse(updater.GetEmailReportingReports()
            .Select(report => new EmailReportWithState(report, states.FirstOrDefault(state => state.Id == report.Id)))
            .Select(report => EmailReportWithStateModel.FromEmailReportWithState(report)!)
            .ToArray());
    }
}
