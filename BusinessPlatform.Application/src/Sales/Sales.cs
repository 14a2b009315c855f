/*
 * Defines immutable sealed records for sales data: a lot's batch details, a combo variant pick
 * with an optional quantity, and issued combo lines.
 */
using System;

namespace BusinessPlatform.Application.Sales
{
    // ---------------- DTOs ----------------
    public sealed record LineLotDto(string BatchNo, DateOnly ReceivedOn, DateOnly? ExpiryDate, decimal QtyBase);
    /// <summary>
    /// Qty may be left out by the caller, which leaves it null.
    /// </summary>
    public sealed record ComboVariantPick(Guid ProductId, Guid VariantId, decimal? Qty = null);
    public sealed record ComboIssuedDto(
        Guid ProductId, string ProductName,
        Guid VariantId, string VariantName,
        decimal Qty, decimal Left
    );
}
