/*
 * Looks up the server user that matches a user source's type and key, and can create it when none
 * exists. GetOrCreateUserAsync holds a lock keyed on the formatted type and key while it re-reads
 * the database and then saves either a new user or a changed username. CanCreateUserAsync decides
 * whether a new user is stored archived, and its result also feeds the builder of allowed
 * operations per user.
 */
using Oblatix.ManicTime.Server.Configuration;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
		{
			using var task = Profiler.Task("UserService.GetAsync");
			var users = await _userDatabase.GetAsync(UserDatabaseQuery.All
				.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);
			// SingleOrDefault returns null when no user matches and throws if more than one
			// matches the type and key.
			var user = users.SingleOrDefault();

			return user;
		}

		public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
		{
			using var task = Profiler.Task("UserService.GetOrCreateUserAsync");
			
			using (await _getOrCreateUserLock.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false))
			{
				var users = await _userDatabase.GetAsync(UserDatabaseQuery.All
					.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken).ConfigureAwait(false);
				var user = users.SingleOrDefault();

				// Ако потребителят не съществува, се опитва да го създаде
				// (при условие, че се поддържа регистрация за user source-a).
				if (user is null)
				{
					// This is an exact type comparison, so ManicTimeUser sources fail with
					// UserNotFoundException instead of being created, while derived types fall
					// through to creation.
					if (userSource.GetType() == typeof(ManicTimeUser))
						throw new UserNotFoundException();

					using (var userDetailsTask = Profiler.Task("CreateUser"))
					{
						// Details are requested with a ten-second limit; a null name is stored as
						// an empty string.
						var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);

						user = ServerUser.CreateNew(
							userType: userSource.UserType,
							userKey: userSource.UserKey,
							username: userSource.Username ?? "", 
							name: userDetails.Name ?? "");

						// Ако е достигнат лицеза, създава потребителя като архивиран.
						var isUserCountBelowLicenseLimit = await CanCreateUserAsync(cancellationToken).ConfigureAwait(false);
						// When the license limit is reached the user is still saved, but archived.
						if (!isUserCountBelowLicenseLimit)
							user = user.Archive();

						user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
						// A new user returns false here, and an existing user returns true at the
						// end.
						return new GetOrCreateUserResult(user, false);
					}
				}
				else if (user.Username != (userSource.Username ?? ""))
				{
					// Only the username is synced; a null source username counts as empty, so null
					// and "" cause no save.
					user = await _userDatabase.SaveAsync(user.Update(userSource.Username ?? "", user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
				}

				return new GetOrCreateUserResult(user, true);
			}
		}

		public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsForUsersAsync(int currentUserId, IEnumerable<ServerUser> users, CancellationToken cancellationToken = default)
		{
			var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
			var isUserCountBelowLicenseLimit = await CanCreateUserAsync(cancellationToken).ConfigureAwait(false);

			var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimit));
			// ToDictionary throws if two users share a UserId.
			return users.ToDictionary(a => a.UserId, a => usersOperationBuilder.GetUserAllowedOperations(a));
		}
	}
}
