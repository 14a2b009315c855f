/*
 * Whether a sale is paid in cash or on credit.
 */
namespace BusinessPlatform.Domain.Enums;

public enum SaleType
{
    Cash,
    Credit
}
