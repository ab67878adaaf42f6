using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Oblatix.ManicTime.Shared.Users;
using ServiceObjectModel;

namespace Oblatix.ManicTime.Server.Exceptions;

/// <summary>
/// Answers the code's own exceptions with their status: 403 for an operation the user may not do,
/// 404 for what is not found.
/// </summary>
public class ExceptionStatusFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        int? statusCode = context.Exception switch
        {
            OperationNotAuthorizedException => StatusCodes.Status403Forbidden,
            NotFoundException or UserNotFoundException => StatusCodes.Status404NotFound,
            _ => null
        };

        if (statusCode == null)
            return;

        context.Result = new ObjectResult(new { error = context.Exception.Message }) { StatusCode = statusCode };
        context.ExceptionHandled = true;
    }
}
