#nullable disable
namespace BusinessPlatform.Api.Common;

using BusinessPlatform.Domain.Support;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Npgsql;

/// <summary>
/// Turns "that barcode / that SKU / that serial / that mobile is already somewhere"
/// into a sentence a cashier can act on, for anything that reaches the save that
/// the endpoint did not pre-check.
///
/// Most of those exceptions are expected: two cashiers both "saw the barcode is
/// free" and then both pressed Save. So a 409 is signalled as a problem naming the
/// clash instead of a 500.
///
/// This maps the constraint back to the dashboard's existing wording ("This
/// barcode is already on another product.") rather than inventing new strings.
/// </summary>
public sealed class DuplicateValueExceptionFilter(ErrorLogRecorder recorder) : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        // Only a unique-key violation under an EF save is handled here; anything else falls
        // through so the next handler still sees it.
        if (context.Exception is not DbUpdateException { InnerException: PostgresException { SqlState: "23505" } pg })
        {
            return;
        }

        // Recorded as a Warning with 409, so the row reads as a conflict rather than a server
        // fault.
        recorder.RecordException(context.Exception, context.HttpContext, "Duplicate",
            ErrorLevel.Warning, StatusCodes.Status409Conflict);
        context.Result = new ObjectResult(new ProblemDetails
        {
            Status = StatusCodes.Status409Conflict,
            Title = "Conflict",
            Detail = MessageFor(pg.ConstraintName),
        })
        { StatusCode = StatusCodes.Status409Conflict };
        // Without this the framework treats the exception as unhandled and the 409 result is
        // discarded for a 500.
        context.ExceptionHandled = true;
    }

    /// <summary>
    /// Constraint names are matched by substring, case-insensitively, so the first matching rule
    /// wins; a null name gets the generic sentence at the end.
    /// </summary>
    public static string MessageFor(string? constraint)
    {
        var c = constraint ?? "";
        bool Has(string part) => c.Contains(part, StringComparison.OrdinalIgnoreCase);

        // Named before the table, because a product and a variant both have a Sku.
        if (Has("product_barcodes"))
        {
            return "This barcode is already on another product. It may have just been saved: refresh and check before adding it again.";
        }

        // Tested before the bare "products" rule, because "product_variants" does not contain
        // "products" but the order still keeps variant wording first if names change.
        if (Has("product_variants") && Has("Sku"))
        {
            return "This variant code (SKU) is already used. It may have just been saved: refresh and check.";
        }

        // Needs both parts: a products constraint that is not on Sku falls to a later rule or the
        // generic sentence.
        if (Has("products") && Has("Sku"))
        {
            return "This product code (SKU) is already used by another product. It may have just been saved: refresh and check.";
        }

        if (Has("product_units"))
        {
            return "This unit is already added to the product.";
        }

        if (Has("product_serials"))
        {
            return "The same IMEI / serial was being recorded by another entry at this moment. Please try again.";
        }

        if (Has("PhoneNormalized"))
        {
            return "This mobile number was just saved for another party at the same moment. Please try again.";
        }

        // A ClientRef clash means the same submission arrived twice, so the wording says it is
        // already saved rather than asking for a retry.
        if (Has("ClientRef"))
        {
            return "This entry was already saved. Refresh to see it.";
        }

        return "This was already saved, or the value is already in use. Refresh and check, then try again.";
    }
}
