/*
 * Builds an error message for a failure on a timeline. When the timeline can be found, the message
 * adds the timeline key, the owner's display name, the device display name and the schema type
 * name to the exception text. Lookups go through the timeline service and then the user database.
 * If the timeline is missing or any lookup throws, the failure is logged and the message falls
 * back to the bare key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server
{
    public class ErrorHelper
    {
        private readonly ITimelineService _timelineService;
        private readonly IUserDatabase _userDatabase;

        public ErrorHelper(ITimelineService timelineService, IUserDatabase userDatabase)
        {
            _timelineService = timelineService;
            _userDatabase = userDatabase;
        }

        public async Task<string> CreateTimelineErrorMessageAsync(Exception ex, string timelineKey, CancellationToken cancellationToken)
        {
            // A null result means the timeline was missing or the lookup failed; either way the
            // short form is used, so the original exception is still reported.
            Tuple<string, string, string, string> timelineDetails = await CreateTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            if (timelineDetails == null)
            {
                return $"Error on timeline {timelineKey}. {ex}";
            }

            return $"Error on timeline {timelineDetails.Item1}, {timelineDetails.Item2}, {timelineDetails.Item3}, {timelineDetails.Item4}. {ex}";
        }

        /// <summary>
        /// The tuple items are, in order: key, owner display name (empty when no user matches),
        /// device display name and schema type name. Exceptions are logged and turned into null, so
        /// a lookup failure does not replace the caller's own error.
        /// </summary>
        private async Task<Tuple<string, string, string, string>> CreateTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var timeline = (await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false));
                if (timeline == null)
                {
                    return null;
                }

                // SingleOrDefault throws if more than one user comes back; that lands in the catch
                // below and yields null.
                var owner = (await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerUserId).ConfigureAwait(false)).SingleOrDefault();

                return Tuple.Create(
                    timelineKey,
                    (owner == null) ? "" : owner.DisplayName,
                    timeline.GetDeviceDisplayName(null),
                    timeline.Schema.Type.Name
                );
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return null;
            }
        }
    }
}
