using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.AnnualLeave;

/// <summary>
/// The annual leave days of each user for a year, and until when the carried-over days may be used.
/// </summary>
[UiRequest(UiRequestAccess.Private)]
public record SaveAnnualLeavesRequest : IRequest<Unit>
{
    public SaveAnnualLeaveUserModel[] Users { get; init; } = [];
    public int Year { get; init; }
    public DateTime? CarryOverExpDate { get; init; }
}
