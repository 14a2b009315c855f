/*
 * Price list categories: retail, wholesale or custom.
 */
namespace BusinessPlatform.Domain.Enums;

public enum PriceListKind
{
    Retail,
    Wholesale,
    Custom
}
