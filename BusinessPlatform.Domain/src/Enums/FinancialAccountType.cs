namespace BusinessPlatform.Domain.Enums;

/// <summary>
/// Implicit values: append only.
/// </summary>
public enum FinancialAccountType
{
    Cash,
    Bank,
    MobileWallet,
    Card,
    // Agent-banking float subledger.
    MobileRecharge,
    /// <summary>The name the float and cash-floor code uses for the same subledger.</summary>
    Recharge = MobileRecharge
}
