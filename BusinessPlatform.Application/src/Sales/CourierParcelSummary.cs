/*
 * Immutable record holding one courier parcel's consignment, outcome, raw status and tracking
 * strings.
 */
namespace BusinessPlatform.Application.Sales;

public sealed record CourierParcelSummary(
 string Courier, string ConsignmentNo, string Outcome, string RawStatus,
 string TrackingCode);
