using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Sync;

/// <summary>Wire shape for a sales invoice header on push + pull.</summary>
public sealed record SyncSalesInvoice(
    Guid Id,
    string Number,
    Guid PartyId,
    Guid WarehouseId,
    DateOnly Date,
    DateOnly? DueDate,
    DocumentStatus Status,
    decimal SubTotal,
    decimal DiscountTotal,
    decimal TaxTotal,
    decimal GrandTotal,
    decimal PaidAmount,
    decimal ReturnedTotal,
    decimal ReturnSettled,
    decimal ReturnRefunded,
    decimal RewardRedeemed,
    decimal CogsTotal,
    Guid? ClientRef,
    DateTimeOffset CreatedAtUtc,
    decimal CreditApplied = 0m,
    bool IsWholesale = false,
    Guid? ReplacesInvoiceId = null,
    Guid? ReplacedByInvoiceId = null);
