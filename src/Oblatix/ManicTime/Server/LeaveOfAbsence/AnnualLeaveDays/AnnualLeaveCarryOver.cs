namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AnnualLeaveDays;

/// <summary>
/// Days carried over from the previous year, usable until the expiration date (when one is set).
/// </summary>
public record AnnualLeaveCarryOver(int? Days, DateTime? ExpirationDate)
{
    public static AnnualLeaveCarryOver Create(int? days, DateTime? expirationDate) => new(days, expirationDate);
}
