/*
 * Per-user annual leave days and optional carry-over days submitted for saving.
 */
namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.AnnualLeave;

public record SaveAnnualLeaveUserModel(int NumberOfDays, int UserId, string Username, int? CarryOverDays);
