/*
 * Reasons for waiving part of a party's balance.
 */
namespace BusinessPlatform.Domain.Enums;

public enum PartyWaiverReason
{
    Discount,
    Uncollectible,
    Goodwill,
    SmallChange,
    Dispute,
    AdvanceKept
}
