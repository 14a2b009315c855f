/*
 * Defines the flat shapes of a warranty register: one WarrantyRow per warranty line, collected
 * into a WarrantyRegisterReport with its date range and three counts.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Reports;

/// <summary>One invoice line that spawned a warranty, flattened for reporting.</summary>
public sealed record WarrantyRow(
    Guid Id,
    Guid SalesInvoiceId,
    string InvoiceNumber,
    string Party,
    string Product,
    string Variant,
    string? Serial,
    decimal Qty,
    WarrantyUnit Unit,
    int Duration,
    DateOnly StartDate,
    DateOnly? EndDate,
    WarrantyComputedStatus Status,
    int? DaysRemaining,
    string? Serial2 = null,
    Guid ProductId = default);

/// <summary>
/// The three counts are separate values that the record does not compute from Rows, so whatever
/// builds the report sets them.
/// </summary>
public sealed record WarrantyRegisterReport(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<WarrantyRow> Rows,
    int ActiveCount,
    int ExpiredCount,
    int LifetimeCount);
