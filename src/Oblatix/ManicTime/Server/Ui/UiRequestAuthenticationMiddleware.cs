using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.Ui;

/// <summary>
/// Authenticates UI requests whose type requires access, before the rest of the pipeline runs.
/// </summary>
public class UiRequestAuthenticationMiddleware
{
    private readonly RequestDelegate _next;

    public UiRequestAuthenticationMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task Invoke(HttpContext context)
    {
        var requestName = GetUiRequestName(context.GetRouteData());
        if (requestName != null)
        {
            await AuthenticateUiRequestAsync(context, requestName);
        }

        await _next.Invoke(context);
    }

    private static string? GetUiRequestName(RouteData routeData)
    {
        // Matches only the UiRequests controller's Post action with a string requestName route
        // value.
        if (routeData.Values["controller"] as string == "UiRequests" &&
            routeData.Values["action"] as string == "Post" &&
            routeData.Values["requestName"] is string uiRequestName)
        {
            return uiRequestName;
        }

        return null;
    }

    private static async Task AuthenticateUiRequestAsync(HttpContext context, string requestName)
    {
        var cache = context.RequestServices.GetRequiredService<RequestTypeCache>();
        var requestType = cache.GetType(requestName);

        var uiRequestAttribute = requestType?.GetCustomAttribute<UiRequestAttribute>(false);
        // Unknown request names, types without the attribute, and Access None all skip
        // authentication.
        if (uiRequestAttribute is not { Access: not UiRequestAccess.None })
        {
            return;
        }

        var policyProvider = context.RequestServices.GetRequiredService<IAuthorizationPolicyProvider>();
        var policy = await policyProvider.GetDefaultPolicyAsync();

        var authenticationService = context.RequestServices.GetRequiredService<IPolicyEvaluator>();
        // The result is discarded, so a failed authentication does not stop the request here.
        await authenticationService.AuthenticateAsync(policy, context);
    }
}
