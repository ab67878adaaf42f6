using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Http;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// Writes a JsonResult made with Newtonsoft.Json settings (a controller's Json(value, settings)) with those
/// settings; ASP.NET's own JSON writer takes only System.Text.Json options.
/// </summary>
public class NewtonsoftJsonResultFilter : IResultFilter
{
    public void OnResultExecuting(ResultExecutingContext context)
    {
        if (context.Result is JsonResult { SerializerSettings: JsonSerializerSettings settings } result)
            context.Result = new ContentResult
            {
                Content = JsonConvert.SerializeObject(result.Value, settings),
                ContentType = result.ContentType ?? context.HttpContext.Response.ContentType ?? MediaTypes.ApplicationJson,
                StatusCode = result.StatusCode
            };
    }

    public void OnResultExecuted(ResultExecutedContext context)
    {
    }
}
