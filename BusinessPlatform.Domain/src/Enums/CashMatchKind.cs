/*
 * The channel a cash match covers: Cash, Mfs or Bank.
 */
namespace BusinessPlatform.Domain.Enums;
public enum CashMatchKind { Cash, Mfs, Bank }
