/*
 * Payout request lifecycle: requested, approved, paid or rejected.
 */
namespace BusinessPlatform.Domain.Enums;
public enum PayoutStatus { Requested = 0, Approved = 1, Paid = 2, Rejected = 3 }
