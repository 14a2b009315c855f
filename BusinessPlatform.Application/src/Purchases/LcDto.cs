using BusinessPlatform.Domain.Purchases;

namespace BusinessPlatform.Application.Purchases;

/// <summary>One bill charged against an LC.</summary>
public sealed record LcBillDto(
    Guid PurchaseId,
    string Number,
    DateOnly Date,
    Domain.Enums.DocumentStatus Status,
    decimal ForeignTotal,
    decimal ForeignPaid,
    decimal GrandTotal,
    decimal PaidAmount,
    decimal ForeignOpen = 0m);

/// <summary>An LC with its steps, consumption and capability flags.</summary>
public sealed record LcDto(
    Guid Id,
    string Number,
    Guid BankAccountId,
    string BankAccountName,
    Guid SupplierId,
    string SupplierName,
    string Currency,
    decimal AmountFc,
    decimal MarginPercent,
    DateOnly OpenedOn,
    DateOnly? ExpiryOn,
    LcStatus Status,
    DateOnly? ShippedOn,
    DateOnly? RetiredOn,
    decimal MarginHeld,
    string? Notes,
    decimal RetiredFc,
    DateTimeOffset CreatedAtUtc,
    IReadOnlyList<LcStepDto> Steps,
    IReadOnlyList<LcBillDto> Bills,
    bool CanShip,
    bool CanPayMargin,
    bool CanRetire,
    bool CanCharge,
    bool CanCancel);
