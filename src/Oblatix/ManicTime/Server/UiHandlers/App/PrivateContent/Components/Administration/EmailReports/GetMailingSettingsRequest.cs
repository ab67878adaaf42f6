/*
 * Private UI request, with no parameters, whose response is the mailing settings.
 */
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.EmailReports;

[UiRequest(UiRequestAccess.Private)]
public record GetMailingSettingsRequest : IRequest<GetMailingSettingsResponse>;
