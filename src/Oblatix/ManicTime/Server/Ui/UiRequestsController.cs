using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;

namespace Oblatix.ManicTime.Server.Ui;

/// <summary>
/// POST ui-api/requests/{requestName}: the JSON body is read as the request type of that name and
/// sent to its handler; the response is JSON, or ND-JSON (one item a line) when it is an async sequence.
/// An unknown name answers 404, a Private request without a signed-in user 401.
/// </summary>
public class UiRequestsController(RequestTypeCache requestTypeCache, IUserAccessor userAccessor) : ControllerBase
{
    public const string Route = "ui-api/requests/";

    [HttpPost(Route + "{requestName}")]
    public async Task<IActionResult> Post(string requestName, CancellationToken cancellationToken)
    {
        var requestType = requestTypeCache.GetType(requestName);
        if (requestType == null)
            return NotFound();

        if (requestType.GetCustomAttribute<UiRequestAttribute>(false) is { Access: UiRequestAccess.Private } && userAccessor.User == null)
            return Unauthorized();

        object? request;
        try
        {
            request = await JsonSerializer.DeserializeAsync(Request.Body, requestType, UiRequestJsonOptions.Default, cancellationToken);
        }
        catch (JsonException e)
        {
            return BadRequest(new { error = e.Message });
        }

        var handlerType = typeof(IRequestHandler<,>).MakeGenericType(requestType, RequestTypeCache.GetResponseType(requestType)!);
        var handler = HttpContext.RequestServices.GetRequiredService(handlerType);
        var task = (Task)handlerType.GetMethod("Handle")!.Invoke(handler, BindingFlags.DoNotWrapExceptions, null, [request, cancellationToken], null)!;
        await task;
        var response = task.GetType().GetProperty("Result")!.GetValue(task);

        return await ToResultAsync(response, Response, cancellationToken);
    }

    /// <summary>
    /// An async sequence is written here as ND-JSON; anything else is left to the JSON formatter.
    /// </summary>
    internal static async Task<IActionResult> ToResultAsync(object? response, HttpResponse httpResponse, CancellationToken cancellationToken)
    {
        if (GetAsyncSequenceItemType(response) is { } itemType)
        {
            httpResponse.ContentType = "application/x-ndjson";
            var write = typeof(AsyncEnumerableUiRequestExtensions).GetMethod(nameof(AsyncEnumerableUiRequestExtensions.WriteToNdJsonStreamAsync))!
                .MakeGenericMethod(itemType);
            await (Task)write.Invoke(null, BindingFlags.DoNotWrapExceptions, null, [response, httpResponse.Body, cancellationToken], null)!;
            return new EmptyResult();
        }

        return new ObjectResult(response) { Formatters = { UiRequestJsonOutputFormatter.Default } };
    }

    private static Type? GetAsyncSequenceItemType(object? response) =>
        response?.GetType().GetInterfaces()
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IAsyncEnumerable<>))
            ?.GetGenericArguments()[0];
}
