/*
 * Kinds of document an entry can point at, such as JournalEntry.SourceDocumentType. Values are
 * implicit, so inserting a member renumbers every later one.
 */
namespace BusinessPlatform.Domain.Enums;

public enum AllocationTargetType
{
    SalesInvoice,
    Purchase,
    SalesReturn,
    PurchaseReturn,
    PartyWaiver,
    SalesDelivery,
    VatPayment,
    PayrollReclass,
    PayrollDeductions,
    ConsignmentSettlement,
    ConsignmentAdvance,
    PackRedemption,
    PackExpiry,
    WarrantyClaimReplace,
    WarrantyClaimVendorReceive,
    WarrantyClaimReject,
    OldGoldContra,
    FxRoundingSettle
}
