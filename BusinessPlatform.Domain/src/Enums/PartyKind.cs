/*
 * Whether a party is a customer, a vendor, or both.
 */
namespace BusinessPlatform.Domain.Enums;

public enum PartyKind
{
    Customer,
    Vendor,
    Both
}
