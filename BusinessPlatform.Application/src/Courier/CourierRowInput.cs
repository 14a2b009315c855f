namespace BusinessPlatform.Application.Courier;

/// <summary>
/// One normalized export row.
/// </summary>
public sealed record CourierRowInput(
    string ConsignmentNo,
    string? TrackingCode,
    string? InvoiceNo,
    string? RecipientName,
    string? Phone,
    string? PhoneRaw,
    bool PhoneValid,
    string? Address,
    string? District,
    string? Thana,
    string? DeliveryStatus,
    string? ApprovalStatus,
    string? PaymentStatus,
    string? Outcome,
    int OutcomeRank,
    decimal CodAmount,
    decimal DeliveryCharge,
    decimal CodCharge,
    string? Rider,
    string? Note,
    DateTimeOffset? OrderedAt,
    DateTimeOffset? DeliveredAt);
