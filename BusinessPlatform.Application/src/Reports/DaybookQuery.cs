using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Reports;

/// <summary>One leg of a source document's original payment, for the Daybook
/// Payment Method filter/summary (ODR_IR_026).</summary>
public sealed record DocPaymentLeg(string Account, PaymentMethod Method, decimal Amount);

/// <summary>One document row on the Daybook. A superseded document
/// keeps its row and carries links to what replaced it.</summary>
public sealed record DaybookRow(
    DateOnly Date, string DocType, string Number, string Detail, decimal Amount,
    AllocationTargetType? SourceType = null, Guid? SourceDocumentId = null,
    DateTimeOffset? PostedAtUtc = null, bool   Wholesale = false,
    bool   Cancelled    = false,                           // ODR_IR_037
    DocumentLink?        Replaces     = null,              // ODR_INV_067A link
    DocumentLink?        ReplacedBy   = null,              // ODR_INV_067 link
    CourierParcelSummary? Parcel      = null);             // courier↔parcel cross-link
