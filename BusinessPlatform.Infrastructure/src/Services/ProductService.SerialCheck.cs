/*
 * Validates opening-stock serial or IMEI numbers for one product line: a null or empty list
 * passes, otherwise the list goes through SerialLedger.Clean and its cleaned count must equal a
 * whole-number quantity.
 */
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Orchestrates the product catalogue aggregate.</summary>
public sealed partial class ProductService : IProductService
{
    /// <summary>
    /// A line's serial / IMEI numbers must match its whole-unit quantity exactly.
    /// </summary>
    internal static Result CheckOpeningSerials(string name, decimal qty, IReadOnlyList<string>? list)
    {
        // With no numbers supplied, the quantity is not checked at all.
        if (list is null || list.Count == 0) return Result.Success();
        var clean = SerialLedger.Clean(list, qty, name);
        if (clean.IsFailure) return Result.Failure(clean.Error);
        // The count compares against the cleaned list, not the input; qty 2.5 fails whatever the
        // count, and qty 3 with two cleaned numbers fails.
        if (qty != decimal.Truncate(qty) || clean.Value!.Count != (int)qty)
            return Result.Failure(Error.Validation(
                $"{name}: {clean.Value.Count} IMEI / serial numbers for {qty:0.##} units of opening stock. Enter one number per unit."));
        return Result.Success();
    }
}
