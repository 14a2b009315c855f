/*
 * Roles a user can hold within a business, from Owner to Cashier.
 */
namespace BusinessPlatform.Domain.Enums;

public enum BusinessRole
{
    Owner,
    Admin,
    Manager,
    Accountant,
    Salesman,
    StoreKeeper,
    Viewer,
    Partner,
    Cashier
}
