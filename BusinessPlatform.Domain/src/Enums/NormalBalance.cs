/*
 * The side, debit or credit, on which an account normally increases.
 */
namespace BusinessPlatform.Domain.Enums;

public enum NormalBalance
{
    Debit,
    Credit
}
