/*
 * Defines the string codes for match kinds as constants, with money-in codes first and money-out
 * codes second.
 */
namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Match kind codes — money-in kinds first, then money-out kinds.</summary>
public static class MatchKinds
{
    /// <summary>
    /// These are twelve money-in codes. The fix pair is stored as "count_fix_in" and
    /// "count_fix_out", not as the member names.
    /// </summary>
    public const string Sale = "sale", DueCollection = "due_collection", OtherIncome = "other_income",
        AddMoney = "add_money", TransferIn = "transfer_in", LoanIn = "loan_in", AgentIn = "agent_in",
        SupplierRefund = "supplier_refund", AssetSale = "asset_sale", CancelledIn = "cancelled_in",
        FixIn = "count_fix_in", OtherIn = "other_in";
    /// <summary>
    /// These are thirteen money-out codes. Transfer, agent, cancelled, fix and other have matching
    /// in and out codes.
    /// </summary>
    public const string Expense = "expense", SupplierPayment = "supplier_payment", PurchasePaid = "purchase_paid",
        CustomerRefund = "customer_refund", ReduceMoney = "reduce_money", TransferOut = "transfer_out",
        Salary = "salary", AgentOut = "agent_out", LoanRepayment = "loan_repayment",
        AssetPurchase = "asset_purchase", CancelledOut = "cancelled_out", FixOut = "count_fix_out", OtherOut = "other_out";
}
