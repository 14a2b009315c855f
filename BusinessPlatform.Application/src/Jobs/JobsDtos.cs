using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Jobs;

/// <summary>A disbursement on the job ledger.</summary>
public sealed record JobDisbursementDto(
    Guid Id,
    string Number,
    DateOnly Date,
    string Head,
    decimal Amount,
    Guid FinancialAccountId,
    string AccountName,
    string? VoucherNo,
    string? Note,
    DocumentStatus Status,
    Guid? BilledInvoiceId,
    string? BilledInvoiceNumber,
    bool CanCancel,
    string? CancelNote);

/// <summary>An invoice as it appears for billing a job.</summary>
public sealed record JobBillRowDto(
    Guid InvoiceId,
    string Number,
    DateOnly Date,
    DocumentStatus Status,
    decimal ReimbursableTotal,
    decimal ServiceTotal,
    decimal TaxTotal,
    decimal GrandTotal,
    decimal Due);

/// <summary>An advance payment on a job.</summary>
public sealed record JobAdvanceDto(
    Guid PaymentId,
    string Number,
    DateOnly Date,
    decimal Amount);
