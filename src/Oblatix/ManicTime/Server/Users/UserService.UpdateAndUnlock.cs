/*
 * Updates stored users: each public method loads or receives a ServerUser, applies one change
 * through the user's own Update, SetPrimaryTeamId, SetMailError or Unlock method, and persists the
 * returned value with _userDatabase.SaveAsync. The name sync runs only under Windows
 * authentication. Mail errors apply only to ManicTime users that have a lock secret. Unlocking
 * requires the supplied lock secret to match the stored, TripleDES-encrypted one before new
 * credentials are saved.
 */
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task UpdateNameFromActiveDirectory( ServerUser user, CancellationToken cancellationToken )
    {
        using var _ = Profiler.Task( "UserService.UpdateNameFromActiveDirectory" );

        // Any authentication type other than "Windows" skips the finder, leaves windowsUser null
        // and returns without changes.
        WindowsUser? windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows" ? _windowsUserFinder.FindBySecurityId( user.UserKey ) : null;

        if( windowsUser is null )
        {
            return;
        }

        var details = await windowsUser.GetUserDetailsAsync( TimeSpan.FromSeconds( 30 ), cancellationToken );

        string? name = details?.Name;

        // Saves only on a real difference: a null name from the directory keeps the current
        // display name, but a changed username alone still triggers a save.
        if( ( name is not null && user.DisplayName != name ) || user.Username != windowsUser.Username )
        {
            await _userDatabase.SaveAsync( user.Update( windowsUser.Username, name ?? user.DisplayName, user.UserKey ), cancellationToken ).ConfigureAwait( false );
        }
    }

    public async Task<ServerUser?> SetPrimaryTeamAsync( int userId, int? primaryTeamId, CancellationToken cancellationToken )
    {
        using var _ = Profiler.Task( "UserService.SetPrimaryTeamAsync" );

        var users = await _userDatabase.GetAsync( UserDatabaseQuery.All.WithUserId( userId ), cancellationToken ).ConfigureAwait( false );
        // SingleOrDefault throws if the query matches more than one user; zero matches give null.
        var user = users.SingleOrDefault();

        if( user == null )
        {
            return null;
        }

        user = user.SetPrimaryTeamId( primaryTeamId );

        return await _userDatabase.SaveAsync( user, cancellationToken ).ConfigureAwait( false );
    }

    public async Task SetMailErrorAsync( int userId, string? mailError, CancellationToken cancellationToken )
    {
        using var _ = Profiler.Task( "UserService.SetMailErrorAsync" );

        var users = await _userDatabase.GetAsync( UserDatabaseQuery.All.WithUserIds( userId ), cancellationToken ).ConfigureAwait( false );

        var user = users.SingleOrDefault();

        if( user == null )
        {
            throw new ArgumentException( $"User with id {userId} could not be found." );
        }

        // Only ManicTime users that still hold a lock secret may record a mail error; anything
        // else throws instead of saving.
        if( user.UserType != "ManicTime" )
        {
            throw new InvalidOperationException( "Invalid user type" );
        }

        if( string.IsNullOrEmpty( user.LockSecret ) )
        {
            throw new InvalidOperationException( "Invalid user active status." );
        }

        user = user.SetMailError( mailError );

        await _userDatabase.SaveAsync( user, cancellationToken ).ConfigureAwait( false );
    }

    public async Task<ServerUser?> UnlockUserAsync( IUserSource user, CancellationToken cancellationToken )
    {
        using var _ = Profiler.Task( "UserService.UnlockUserAsync" );

        // A source that is not a ManicTimeUser fails here with an InvalidCastException before any
        // argument check.
        var manicTimeUser2 = (ManicTimeUser)user;
        if( string.IsNullOrEmpty( manicTimeUser2.LockSecret ) || string.IsNullOrEmpty( manicTimeUser2.Password ) || string.IsNullOrEmpty( manicTimeUser2.Token ) || string.IsNullOrEmpty( manicTimeUser2.CookieSecret ) )
        {
            throw new ArgumentException( "UnlockUser arguments are missing." );
        }

        // This lookup uses CancellationToken.None, so only the final save observes the caller's
        // token.
        var serverUsers = await _userDatabase.GetAsync( UserDatabaseQuery.All.WithUserTypeAndKey( manicTimeUser2.UserType, manicTimeUser2.UserKey ), CancellationToken.None ).ConfigureAwait( false );

        var serverUser = serverUsers.SingleOrDefault();

        // A missing user, a missing stored secret and a wrong secret all return null, so the
        // caller cannot tell them apart.
        if( serverUser is null || serverUser.LockSecret == null || !LockSecretMatches( TripleDesCipher.DecryptText( serverUser.LockSecret ), manicTimeUser2.LockSecret ) )
        {
            return null;
        }
        // The password is kept only as a hash, while the token and cookie secret are encrypted and
        // can be decrypted again.
        var passwordHash = _passwordHasher.HashPassword( manicTimeUser2.Password );
        var token = TripleDesCipher.EncryptText( manicTimeUser2.Token );
        var cookieSecret = TripleDesCipher.EncryptText( manicTimeUser2.CookieSecret );

        var unlockedUser = serverUser.Unlock( passwordHash, token, cookieSecret );

        return await _userDatabase.SaveAsync( unlockedUser, cancellationToken ).ConfigureAwait( false );
    }

    private static bool LockSecretMatches( string? stored, string provided )
    {
        if( stored is null )
        {
            return false;
        }

        // FixedTimeEquals returns false for byte arrays of different lengths and otherwise
        // compares all bytes without stopping at the first difference.
        return CryptographicOperations.FixedTimeEquals( Encoding.UTF8.GetBytes( stored ), Encoding.UTF8.GetBytes( provided ) );
    }
}
