using BusinessPlatform.Application.Sales;

namespace BusinessPlatform.Application.Reports;

/// <summary>
/// Per-day transaction feed (doc 25). One row per attended transaction in the date range: a retail sale,
/// a purchase (in), a money payment received or paid out, a payment reversal, and (v2.7.0) a
/// service/delivery note — with the fields the feed table and its KPIs need.
/// </summary>
public sealed record TxnFeedRow(
    Guid Id,
    string DocKind,            // SalesInvoice | Purchase | Receipt | Payment | Reversal | DeliveryNote
    DateOnly Date,
    string Number,
    string Party,              // empty when unassigned
    decimal Amount,            // >= 0; a reversal row is magnitude-only (its direction is implied by Replaces)
    DateTimeOffset? Time = null,
    string? Method = null,     // payments only
    string? Status = null,     // retail: Submitted | AutoReceived
    decimal? Due = null,       // payments only — supplier/customer balance after the row
    bool Online = false,       // payment is online
    bool Emi = false,          // retail: BNPL/EMI sale
    bool Wholesale = false,    // purchase: wholesale
    Guid? CollectFromPartyId = null, // payments only — third-party payer, if any
    DocumentLink? Replaces = null,   // a reversal: the Receipt/Payment it reverses (its type decides bought/sold)
    CourierParcelSummary? Parcel = null, // v2.7.1: a payment to a courier — the parcels inside it (header-close label)
    Guid? PartyId = null, // v2.7.7: the supplier (purchase) / customer (service note) — what a row's Party label links to (null when unassigned / for a retail sale / payment)
    int? DeliveryStage = null // v2.8.1: doc-43 enum on a courier dispatch note (int keeps the report record free of the DTO-side enum) — null elsewhere; the DeliveryNote Status shows a stage chip (transit/out-for-delivery/delivered) from it
);

/// <summary>
/// The flat transaction feed over a date range plus KPI totals. Totals sum only what is "attended":
/// sales/purchases count drafts too (they are logged in the books), while money totals count a payment only
/// once it is Received/Sent; a Cancelled row counts in none of them (the doc-35 rule).
/// v2.7.0: TotalServices — value and count of service/delivery notes in range.
/// </summary>
public sealed record TxnFeedReport(
    DateOnly From, DateOnly To, IReadOnlyList<TxnFeedRow> Rows,
    decimal? TotalSales, decimal? TotalPurchases, decimal? TotalReceived, decimal? TotalPaidOut,
    decimal? TotalServices = null, int ServicesCount = 0);
