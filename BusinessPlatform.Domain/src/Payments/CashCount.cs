using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Payments;

/// <summary>
/// A recorded cash check for one account/day: the drawer count against the book
/// figure. Opening/In/Out/Expected are the day's cash columns; Counted/Difference
/// keep the reconciliation; DenominationsJson keeps the note breakdown.
/// </summary>
public class CashCount : TenantEntity
{
    public Guid FinancialAccountId { get; set; }
    public DateOnly Date { get; set; }
    public decimal BookBalance { get; set; }      // day-start balance, kept for compatibility
    public decimal Counted { get; set; }
    /// <summary>
    /// Difference is positive for a surplus in the drawer and negative for a shortage. For example,
    /// Opening 1,000, In 5,000, Out 2,000 and Counted 3,950 gives Expected 4,000 and Difference
    /// −50.
    /// </summary>
    public decimal Difference { get; set; }       // Counted − (Opening + InTotal − OutTotal)
    public string? Denominations { get; set; }    // free-text till breakdown
    public string? Note { get; set; }
    /// <summary>Balance carried in from the prior day.</summary>
    public decimal Opening { get; set; }
    public decimal InTotal { get; set; }          // cash coming into the day
    public decimal OutTotal { get; set; }         // cash going out
    public decimal Expected { get; set; }         // Opening + InTotal − OutTotal
    /// <summary>Note/coin denomination breakdown.</summary>
    public string? DenominationsJson { get; set; }
    /// <summary>Why a mismatch is what it is.</summary>
    public CashMismatchReason? ReasonCode { get; set; }
    public string? ReasonText { get; set; }
    /// <summary>The cash adjustment payment booked for the difference, if any.</summary>
    public Guid? AdjustmentPaymentId { get; set; }
    /// <summary>The agent-wallet adjustment booked for the difference, if any.
    /// Mutually exclusive with AdjustmentPaymentId.</summary>
    public Guid? AdjustmentAgentTxnId { get; set; }
    /// <summary>Count shape: a cashier count or an end-of-day count.</summary>
    public CashMatchKind Kind { get; set; }
}
