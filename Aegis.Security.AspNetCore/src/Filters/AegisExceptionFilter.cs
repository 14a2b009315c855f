/*
 * Turns Aegis exceptions thrown during MVC actions into RFC 7807 problem responses: 400 for
 * validation, 401 for auth, 403 for authorization, 404 for not found, 409 for conflict and 500 for
 * any other AegisException. Each matched case sets ExceptionHandled so the framework sends the
 * built result. An exception that matches no case is left unhandled and keeps propagating.
 */
using Aegis.Security.Core.Exceptions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;

namespace Aegis.Security.AspNetCore.Filters;

public sealed class AegisExceptionFilter : IExceptionFilter
{
    private readonly ILogger<AegisExceptionFilter> _log;
    public AegisExceptionFilter(ILogger<AegisExceptionFilter> log) => _log = log;

    public void OnException(ExceptionContext ctx)
    {
        // Cases are tried top to bottom and only the first matching type runs, so the general
        // AegisException case sits last, where it takes whatever the others did not match.
        switch (ctx.Exception)
        {
            case AegisValidationException v:
                // The error map is copied into a new dictionary, which ValidationProblemDetails
                // serializes as its errors member.
                ctx.Result = new BadRequestObjectResult(new ValidationProblemDetails(
                    v.Errors.ToDictionary(kv => kv.Key, kv => kv.Value))
                {
                    Title = "Validation failed",
                    Status = 400,
                    Type = "https://problems.example/errors/validation",
                });
                ctx.ExceptionHandled = true;
                break;

            // Only auth failures and the fallback case are logged. The auth code is also appended
            // to the problem type URI, so each code gets its own type.
            case AegisAuthException a:
                _log.LogInformation("Aegis auth error: {Code}", a.Code);
                ctx.Result = new ObjectResult(new ProblemDetails
                {
                    Title = "Authentication failed",
                    Detail = a.Message,
                    Status = 401,
                    Type = "https://problems.example/errors/" + a.Code,
                }) { StatusCode = 401 };
                ctx.ExceptionHandled = true;
                break;

            case AegisAuthorizationException au:
                ctx.Result = new ObjectResult(new ProblemDetails
                {
                    Title = "Forbidden",
                    Detail = au.Message,
                    Status = 403,
                    Type = "https://problems.example/errors/forbidden",
                }) { StatusCode = 403 };
                ctx.ExceptionHandled = true;
                break;

            case AegisNotFoundException n:
                ctx.Result = new NotFoundObjectResult(new ProblemDetails
                {
                    Title = "Not found",
                    Detail = n.Message,
                    Status = 404,
                    Type = "https://problems.example/errors/not_found",
                });
                ctx.ExceptionHandled = true;
                break;

            case AegisConflictException c:
                ctx.Result = new ConflictObjectResult(new ProblemDetails
                {
                    Title = "Conflict",
                    Detail = c.Message,
                    Status = 409,
                    Type = "https://problems.example/errors/conflict",
                });
                ctx.ExceptionHandled = true;
                break;

            // Logged as a warning with the exception attached, then mapped to 500 with the error
            // code in the type URI.
            case AegisException e:
                _log.LogWarning(e, "Aegis error: {Code}", e.Code);
                ctx.Result = new ObjectResult(new ProblemDetails
                {
                    Title = "Aegis error",
                    Detail = e.Message,
                    Status = 500,
                    Type = "https://problems.example/errors/" + e.Code,
                }) { StatusCode = 500 };
                ctx.ExceptionHandled = true;
                break;
        }
    }
}
