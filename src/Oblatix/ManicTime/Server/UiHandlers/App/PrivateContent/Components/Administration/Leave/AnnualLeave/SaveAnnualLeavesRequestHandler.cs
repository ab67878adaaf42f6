/*
 * Saves annual leave entitlements for a batch of users after checking that the caller may edit
 * annual leaves. Each user with at least one day gets a new record built from that user's values
 * plus the year and carry-over expiry date shared by the whole request. Records are saved one user
 * at a time.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AnnualLeaveDays;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Mediator;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.AnnualLeave;

public class SaveAnnualLeavesRequestHandler(AnnualLeaveDatabase annualLeaveDaysDatabase, IAuthorizationTokenAccessor authorizationTokenAccessor) : IRequestHandler<SaveAnnualLeavesRequest, Unit>
{
    public async Task<Unit> Handle(SaveAnnualLeavesRequest request, CancellationToken cancellationToken)
    {
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditAnnualLeaves);

        foreach (var user in request.Users)
        {
            // Zero or negative day counts are skipped, so for users with 0 and 20 days only the
            // second gets a record.
            if (user.NumberOfDays < 1)
            {
                continue;
            }

            var userAnnualLeaveDays = LeaveOfAbsence.AllowedLeaves.AnnualLeave.CreateNew(
                userAccountId: user.UserId,
                year: request.Year,
                days: user.NumberOfDays,
                carryOver: AnnualLeaveCarryOver.Create(user.CarryOverDays, request.CarryOverExpDate)
            );

            // Because the save uses CancellationToken.None and the loop never checks the token, a
            // cancelled request still saves every remaining user.
            await annualLeaveDaysDatabase.SaveAsync(userAnnualLeaveDays, CancellationToken.None).ConfigureAwait(false);
        }

        return Unit.Value;
    }
}
