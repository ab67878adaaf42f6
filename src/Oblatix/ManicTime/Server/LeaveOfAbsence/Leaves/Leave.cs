namespace Oblatix.ManicTime.Server.LeaveOfAbsence.Leaves;

/// <summary>
/// A user's leave of a given type over a span of days.
/// </summary>
public record Leave(int Id, int UserId, int LeaveTypeId, DateOnly Start, DateOnly End);
