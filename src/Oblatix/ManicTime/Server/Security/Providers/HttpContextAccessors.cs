using System.Security.Claims;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Tenants;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security.Providers;

/// <summary>
/// The current user: the ambient user context's when one is set, else the signed-in user of the
/// web request (the user id claim of its cookie), read once per request.
/// </summary>
public class HttpContextUserAccessor(IHttpContextAccessor httpContextAccessor, IUserDatabase userDatabase) : IUserAccessor
{
    public ServerUser User
    {
        get
        {
            if (UserContext.Current is { } userContext)
                return userContext.User;

            var httpContext = httpContextAccessor.HttpContext;
            if (httpContext?.User.FindFirst(ClaimTypes.NameIdentifier)?.Value is not { } id || !int.TryParse(id, out var userId))
                return null;

            if (httpContext.Items[typeof(ServerUser)] is not ServerUser user)
            {
                user = userDatabase.GetUsersAsync(httpContext.RequestAborted, userId).GetAwaiter().GetResult().SingleOrDefault();
                httpContext.Items[typeof(ServerUser)] = user;
            }

            return user;
        }
    }
}

/// <summary>
/// The ambient user context's token when one is set; else every operation for a user in the
/// Administrators role, none for anyone else.
/// </summary>
public class AuthorizationTokenAccessor(IUserAccessor userAccessor, ServerRoleDatabase serverRoleDatabase) : IAuthorizationTokenAccessor
{
    public AuthorizationToken Token =>
        UserContext.Current?.AuthorizationToken ??
        (userAccessor.User is { } user && serverRoleDatabase.IsInRole(user.UserId, ServerRoleDatabase.Administrators)
            ? AuthorizationToken.All
            : AuthorizationToken.NotSet);
}
