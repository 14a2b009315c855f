/*
 * Whether a product is a standard item or a combo.
 */
namespace BusinessPlatform.Domain.Enums;

public enum ProductKind
{
    Standard = 0,
    Combo = 1
}
