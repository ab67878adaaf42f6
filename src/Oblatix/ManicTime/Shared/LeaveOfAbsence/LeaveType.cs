namespace Oblatix.ManicTime.Shared.LeaveOfAbsence;

/// <summary>
/// A kind of leave (holiday, sick leave, ...).
/// </summary>
public record LeaveType(int Id, string Name);
