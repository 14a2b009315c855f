/*
 * Holds one row of a purchases listing as an immutable positional record, joining supplier
 * identity with foreign-currency amounts, margin figures, dates, status and bill count.
 */
using BusinessPlatform.Domain.Purchases;

namespace BusinessPlatform.Application.Purchases;

public sealed record LcListItem(
    Guid Id,
    string Number,
    Guid SupplierId,
    string SupplierName,
    string Currency,
    decimal AmountFc,
    decimal MarginPercent,
    decimal MarginHeld,
    DateOnly OpenedOn,
    DateOnly? ExpiryOn,
    LcStatus Status,
    decimal RetiredFc,
    int BillCount,
    DateTimeOffset CreatedAtUtc);
