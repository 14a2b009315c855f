/*
 * Bit flags over a long that name app modules. All is ~0L, with every bit set, so it also includes
 * any flag added later.
 */
namespace BusinessPlatform.Domain.Enums;

using System;

[Flags]
public enum ModuleAccess : long
{
    None          = 0,
    Dashboard     = 1L << 0,
    Sales         = 1L << 1,
    Purchases     = 1L << 2,
    Inventory     = 1L << 3,
    Parties       = 1L << 4,
    Payments      = 1L << 5,
    Expenses      = 1L << 6,
    Accounting    = 1L << 7,
    Reports       = 1L << 8,
    Hr            = 1L << 9,
    Notifications = 1L << 10,
    Settings      = 1L << 11,
    All           = ~0L
}
