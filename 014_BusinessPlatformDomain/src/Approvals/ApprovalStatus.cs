namespace BusinessPlatform.Domain.Approvals;

/// <summary>
/// Numeric values are explicit, so stored rows keep their meaning; never renumber an existing
/// member.
/// </summary>
public enum ApprovalKind
{
    SaleCancel = 1,
    PurchaseEdit = 2,
    PurchaseCancel = 3,
    StockAdjust = 4,
    AdjustmentReverse = 5,
    TransferCancel = 6,
    PartyWaive = 7,
    WaiverCancel = 8,
    PartyBalanceAdjust = 9,
    AccountAdjust = 10,
    ParcelReturn = 11,
    PaymentCancel = 12,
    SalesReturnCancel = 13,
    PurchaseReturnCancel = 14,
    SaleCorrect = 15,
    PurchaseCorrect = 16,
    PaymentCorrect = 17,
    ExchangeCancel = 18,
    MoneyMovementCorrect = 19,
    StockRevalue = 20
}

/// <summary>
/// Pending is the default value. Failed is one of the final states alongside Approved, Rejected and
/// Withdrawn.
/// </summary>
public enum ApprovalStatus { Pending, Approved, Rejected, Withdrawn, Failed }
