namespace BusinessPlatform.Domain.Enums;

/// <summary>
/// Implicit values run 0–47 up to AgentDiscountGiven. New members must use explicit free numbers,
/// since 48–52 are pinned below and an implicit member after AgentDiscountGiven would collide with
/// 48.
/// </summary>
public enum ControlAccountType
{
    None,
    AccountsReceivable,
    AccountsPayable,
    Inventory,
    OutputTax,
    InputTax,
    Cogs,
    Sales,
    CashAndBank,
    OpeningBalanceEquity,
    RoundOff,
    Shrinkage,
    CommissionExpense,
    CommissionPayable,
    // Agent-banking + owner ledger — reserved up-front so the
    // chart seed mapping resolves without renumbering later.
    AgentCommissionIncome,
    ChargesIncome,
    OwnerCapital,
    OwnerDrawings,
    LoanPayable,
    FixedAsset,
    AccumulatedDepreciation,
    DepreciationExpense,
    InterestExpense,
    AssetDisposalGain,
    AssetDisposalLoss,
    LoyaltyExpense,
    InventoryDamage,
    InventoryTheft,
    InventoryExpiry,
    CouponExpense,
    DiscountAllowed,
    BadDebt,
    DiscountReceived,
    InventoryRevaluationLoss,     // revaluation decrease
    InventoryRevaluationGain,     // revaluation increase
    GoodsInTransit,               // consignment dispatch (asset)
    GoodsOutForDelivery,          // delivery dispatch (asset)
    SalesAwaitingDelivery,        // dispatch sales-discharge
    SellingCosts,                 // disposal-fee Expense
    ConsignorPayable,             // per-consignor payable control
    AdvanceToConsignors,
    AratCommissionIncome,
    AratChargesRecovered,
    ReimbursableFromClients,
    CancellationIncome,           // forfeited charges / cancellation fees
    ChequeBounceRecovery,         // other income on a bounced cheque
    PrepaidPacks,                 // unredeemed prepaid-voucher liability
    AgentDiscountGiven,
    /// <summary>
    /// ExchangeGain and ExchangeLoss are pinned at 50 and 51, so they are unaffected by implicit
    /// members before them.
    /// </summary>
    ExchangeGain = 50,            // realised FX gain
    ExchangeLoss = 51,            // realised FX loss
    /// <summary>
    /// Pinned at 48 and 49; these values sit right after AgentDiscountGiven's implicit 47.
    /// </summary>
    WarrantyClaimsReceivable = 48,
    WarrantyExpense = 49,
    DeferredRechargeCommission = 52
}
