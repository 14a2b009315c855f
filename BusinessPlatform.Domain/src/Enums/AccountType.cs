/*
 * The five account classes that an Account belongs to.
 */
namespace BusinessPlatform.Domain.Enums;

public enum AccountType
{
    Asset,
    Liability,
    Equity,
    Income,
    Expense
}
