namespace BusinessPlatform.Application.Sales;

/// <summary>
/// Suppresses the staff-only credit-limit guard on the customer-side
/// "request a delivery" path. A customer picked an installment plan and just needs the
/// order placed; credit-worthiness is decided administratively afterwards.
/// POS / B2B keep the guard.
/// </summary>
public sealed class CreditLimitScope
{
    /// <summary>
    /// Defaults to false, so the credit-limit guard applies unless a caller sets this explicitly.
    /// </summary>
    public bool Suppressed { get; set; }
}
