using Oblatix.ManicTime.Server.LeaveOfAbsence.AnnualLeaveDays;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// The days of leave a user is allowed in a year.
/// </summary>
public record AnnualLeave(int Id, int UserId, int Year, int Days, AnnualLeaveCarryOver CarryOver)
{
    public static AnnualLeave CreateNew(int userAccountId, int year, int days, AnnualLeaveCarryOver carryOver) =>
        new(0, userAccountId, year, days, carryOver);
}
