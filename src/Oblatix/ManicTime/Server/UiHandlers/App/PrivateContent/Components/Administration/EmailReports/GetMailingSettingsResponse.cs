/*
 * The reports, each with its state, as sent to the UI.
 */
namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

public record GetMailingSettingsResponse(EmailReportWithStateModel[] Reports);
