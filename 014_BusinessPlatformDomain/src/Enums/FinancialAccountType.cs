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
    MobileRecharge
}
