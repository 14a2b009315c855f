using BusinessPlatform.Application.Common;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Common;

/// <summary>
/// The handler says, once, what an answer means (found, invalid, missing,
/// conflicting, forbidden), and the mapping from there to HTTP lives here.
/// A status code picked at each call site is exactly the inconsistency a fix
/// has to be found and repeated for.
/// </summary>
public static class ApiResults
{
    /// <summary>
    /// Every failure goes through Problem, so the status for each error kind is set in one place.
    /// </summary>
    public static IActionResult ToOk<T>(this Result<T> result) =>
        result.IsSuccess ? new OkObjectResult(result.Value) : Problem(result.Error);

    /// <summary>
    /// routeName is passed as the action name, and null controller means the current controller.
    /// </summary>
    public static IActionResult ToCreated<T>(this Result<T> result, string routeName, object routeValues) =>
        result.IsSuccess
            ? new CreatedAtActionResult(routeName, null, routeValues, result.Value)
            : Problem(result.Error);

    public static IActionResult ToNoContent(this Result result) =>
        result.IsSuccess ? new NoContentResult() : Problem(result.Error);

    /// Public so a controller can map an error itself when it does not go
    /// through one of the extensions above.
    public static IActionResult Problem(Error error)
    {
        // Conflict, Duplicate and Concurrency all map to 409; Title keeps the kind name, so a
        // client can still tell them apart. Unknown kinds fall back to 400.
        int status = error.Kind switch
        {
            ErrorKind.Validation => StatusCodes.Status400BadRequest,
            ErrorKind.NotFound => StatusCodes.Status404NotFound,
            ErrorKind.Conflict => StatusCodes.Status409Conflict,
            ErrorKind.Duplicate => StatusCodes.Status409Conflict,
            ErrorKind.Concurrency => StatusCodes.Status409Conflict,
            ErrorKind.Forbidden => StatusCodes.Status403Forbidden,
            _ => StatusCodes.Status400BadRequest,
        };

        ProblemDetails problem = new()
        {
            Status = status,
            Title = error.Kind.ToString(),
            Detail = error.Message,
        };

        // Error data is copied into the problem body at top level; a key already present there is
        // overwritten.
        if (error.Data is not null)
            foreach ((string key, object value) in error.Data)
                problem.Extensions[key] = value;

        // StatusCode is set on the result too; the Status inside ProblemDetails is only the body
        // field.
        return new ObjectResult(problem) { StatusCode = status };
    }
}
