/*
 * Signs users in by checking a username and password against the user database and the stored
 * hash, then issues the cookie. The cookie's NameIdentifier claim carries the user id, which
 * HttpContextUserAccessor parses back to load the user; AuthorizationTokenAccessor then decides
 * that user's operations. AddAuthentication must run while services are registered, and
 * MapEndpoints must run once routing exists.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Sign-in with a ManicTime username and password, kept in an authentication cookie whose keys
/// are the data-protection keys. Calls without a valid cookie answer 401, forbidden ones 403;
/// there are no redirects.
/// </summary>
public class ManicTimeAuthenticationModule(
    IUserDatabase userDatabase,
    PasswordHasher passwordHasher,
    IUserAccessor userAccessor,
    IAuthorizationTokenAccessor authorizationTokenAccessor,
    ILogger<ManicTimeAuthenticationModule> logger)
{
    public const string SignInPath = "ui-api/signIn";

    public void AddAuthentication(IServiceCollection services) =>
        services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
            .AddCookie(options =>
            {
                // Replacing both redirect events leaves only the status code, so callers get a
                // bare 401 or 403 with no Location header.
                options.Events.OnRedirectToLogin = context => SetStatusCode(context, StatusCodes.Status401Unauthorized);
                options.Events.OnRedirectToAccessDenied = context => SetStatusCode(context, StatusCodes.Status403Forbidden);
            });

    /// <summary>
    /// POST signs in (JSON body { "username", "password" }); GET tells who is signed in and what
    /// they may do.
    /// </summary>
    public void MapEndpoints(IEndpointRouteBuilder endpoints)
    {
        // The POST has no authorization requirement, so it works without a cookie. The GET needs a
        // signed-in user and otherwise answers 401 through the event above.
        endpoints.MapPost(SignInPath, SignInAsync);
        endpoints.MapGet(SignInPath, () => Results.Json(GetSignedInUser())).RequireAuthorization();
    }

    private async Task<IResult> SignInAsync(SignInRequest request, HttpContext context)
    {
        // The request's abort token is passed on, so a cancelled request stops the lookup.
        var user = await FindUserAsync(request, context.RequestAborted).ConfigureAwait(false);
        if (user == null)
        {
            // Only the username is logged, never the password.
            logger.LogInformation("Sign-in refused for {Username}", request.Username);
            return Results.Unauthorized();
        }

        // The user id is stored as a string claim, and HttpContextUserAccessor reads it back with
        // int.TryParse.
        var identity = new ClaimsIdentity(
            [new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()), new Claim(ClaimTypes.Name, user.Username)],
            CookieAuthenticationDefaults.AuthenticationScheme);
        // No scheme is named here, so the default cookie scheme set in AddAuthentication writes
        // the cookie.
        await context.SignInAsync(new ClaimsPrincipal(identity)).ConfigureAwait(false);
        logger.LogInformation("User {UserId} signed in", user.UserId);
        return Results.NoContent();
    }

    /// <summary>
    /// A ManicTime user that is not locked, deactivated, archived or deleted, whose password matches.
    /// </summary>
    private async Task<ServerUser?> FindUserAsync(SignInRequest request, CancellationToken cancellationToken)
    {
        // An empty field returns null before any database query, which gives a 401.
        if (string.IsNullOrEmpty(request.Username) || string.IsNullOrEmpty(request.Password))
            return null;

        var userSource = new ManicTimeUser(request.Username, request.Username);
        var users = await userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey), cancellationToken)
            .ConfigureAwait(false);
        // The flag checks come first in the && chain, so the costly PBKDF2 check runs only for
        // usable accounts. SingleOrDefault throws if more than one account passes.
        return users.SingleOrDefault(user => user.LockSecret == null && !user.Deactivated && !user.Archived && passwordHasher.VerifyPassword(request.Password, user.Password));
    }

    private object GetSignedInUser()
    {
        var user = userAccessor.User;
        var token = authorizationTokenAccessor.Token;
        // Operations are returned as enum names. An administrator gets all five, from "ViewUsers"
        // to "EditAnnualLeaves"; anyone else gets an empty array.
        return new
        {
            user.UserId,
            user.Username,
            user.DisplayName,
            Operations = token.Operations.Select(operation => operation.ToString()).ToArray()
        };
    }

    private static Task SetStatusCode(RedirectContext<CookieAuthenticationOptions> context, int statusCode)
    {
        context.Response.StatusCode = statusCode;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Minimal API binding fills this from the JSON body, and its web defaults match "username" and
    /// "password" without regard to case.
    /// </summary>
    private record SignInRequest(string Username, string Password);
}
