using BusinessPlatform.Application.Common;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace BusinessPlatform.Api.Common;

/// <summary>
/// Maps <see cref="BusinessRuleException"/>, which enforces domain invariants, to
/// 409 Conflict. Any other exception type keeps its default handling.
/// </summary>
public sealed class BusinessRuleExceptionFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        // Any other exception is left untouched here, so its handling stays as it was.
        if (context.Exception is not BusinessRuleException ex)
        {
            return;
        }

        context.Result = new ObjectResult(new ProblemDetails
        {
            Status = StatusCodes.Status409Conflict,
            Title = "Conflict",
            Detail = ex.Message
        })
        {
            StatusCode = StatusCodes.Status409Conflict
        };
        // Marking the exception handled stops it from propagating; the 409 result replaces the
        // default error response.
        context.ExceptionHandled = true;
    }
}
