using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Finance;

/// <summary>
/// One payment, with its allocations, its book window and its party's contact details.
/// <para>
/// A payment's party is optional, so <see cref="PartyPhone"/> and <see cref="PartyAddress"/>
/// may be null.
/// </para>
/// </summary>
public sealed record PaymentDetailDto(
    Guid Id,
    string Number,
    PaymentDirection Direction,
    Guid? PartyId,
    string? PartyName,
    Guid FinancialAccountId,
    string AccountName,
    PaymentMethod Method,
    DateOnly Date,
    decimal Amount,
    decimal AllocatedAmount,
    string? Reference,
    string? Note,
    IReadOnlyList<PaymentAllocationDto> Allocations,
    DateTimeOffset CreatedAtUtc,
    DocumentStatus Status = DocumentStatus.Posted,
    string? OriginDocumentNumber = null)
{
    /// <summary>The window this payment falls in, when one covers it.</summary>
    public WindowState? Window { get; init; }

    /// <summary>The party's phone.</summary>
    public string? PartyPhone { get; init; }

    /// <summary>The party's address.</summary>
    public string? PartyAddress { get; init; }

    /// <summary>Who cancelled it, when it was cancelled.</summary>
    public string? CancelledByName { get; init; }

    /// <summary>When it was cancelled, when it was.</summary>
    public DateTimeOffset? CancelledAtUtc { get; init; }

    /// <summary>When a correction replaced it; <c>null</c> on an original.</summary>
    public DateTimeOffset? CorrectedAtUtc { get; init; }

    /// <summary>The money movement edit data, when there is one.</summary>
    public MoneyMovementEdit? MoneyEdit { get; init; }

    /// <summary>Who created it.</summary>
    public string? CreatedByName { get; init; }

    /// <summary>The cheque's number.</summary>
    public string? ChequeNo { get; init; }

    /// <summary>The bank that wrote it.</summary>
    public string? ChequeBank { get; init; }

    /// <summary>The date written on it.</summary>
    public DateOnly? ChequeDate { get; init; }

    /// <summary>Its settlement status.</summary>
    public ChequeStatus? ChequeStatus { get; init; }

    /// <summary>The day it cleared, if it has.</summary>
    public DateOnly? ChequeSettledOn { get; init; }

    /// <summary>The charge the bounce cost, on a bounced cheque.</summary>
    public decimal? ChequeBounceCharge { get; init; }

    /// <summary>Who marked it bounced, on a bounced cheque.</summary>
    public string? ChequeBouncedByName { get; init; }

    /// <summary>When it was marked bounced, on a bounced cheque.</summary>
    public DateTimeOffset? ChequeBouncedAtUtc { get; init; }

    /// <summary>The document a correction replaced.</summary>
    public DocumentLink? Replaces { get; init; }

    /// <summary>The document that replaced this one, when a correction did.</summary>
    public DocumentLink? ReplacedBy { get; init; }

    /// <summary>The ISO code of the foreign leg.</summary>
    public string? ForeignCurrency { get; init; }

    /// <summary>The foreign leg's amount.</summary>
    public decimal? ForeignAmount { get; init; }

    /// <summary>The rate it settled at.</summary>
    public decimal? ExchangeRate { get; init; }

    /// <summary>The exchange difference the foreign leg posted.</summary>
    public decimal FxDifference { get; init; }
}
