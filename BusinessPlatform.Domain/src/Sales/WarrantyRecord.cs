using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Sales;

/// <summary>
/// The warranty clock, keyed per serial: one row per unit sold under warranty.
/// Window = <see cref="StartDate"/> plus Duration×Unit; claims and returns
/// check a serial (or sale date) against it.
/// </summary>
public class WarrantyRecord : TenantEntity
{
    /// <summary>
    /// SalesInvoiceId, SalesInvoiceLineId and ProductId tie the record back to the exact sale line
    /// that started the warranty clock.
    /// </summary>
    public Guid SalesInvoiceId { get; set; }
    public Guid SalesInvoiceLineId { get; set; }
    public Guid ProductId { get; set; }
    public Guid? VariantId { get; set; }

    /// <summary>Per-unit serial; null for whole-line (qty) warranty.</summary>
    public string? Serial { get; set; }
    /// <summary>Units this record covers (1 for a serial, the line qty otherwise).</summary>
    public decimal Qty { get; set; } = 1m;
    public WarrantyUnit Unit { get; set; }
    public int Duration { get; set; }
    /// <summary>
    /// StartAtUtc is the instant of the sale. StartDate is the calendar day that the expiry math
    /// counts from.
    /// </summary>
    public DateTimeOffset StartAtUtc { get; set; }
    public DateOnly StartDate { get; set; }
    /// <summary>Precomputed warranty end (null for lifetime).</summary>
    public DateOnly? EndDate { get; set; }
    public string? Note { get; set; }
}

/// <summary>Expiry math shared by maintenance, displays and return-window checks.</summary>
public static class WarrantyMath
{
    /// <summary>Expiry date for a start date + tenure; null for lifetime/unspecified.</summary>
    public static DateOnly? Expiry(WarrantyUnit unit, int duration, DateOnly saleDate) => unit switch
    {
        WarrantyUnit.Days => saleDate.AddDays(duration),
        WarrantyUnit.Months => saleDate.AddMonths(duration),
        WarrantyUnit.Years => saleDate.AddYears(duration),
        _ => null
    };
}
