/*
 * Review state of an affiliate: pending, approved, suspended or rejected.
 */
namespace BusinessPlatform.Domain.Enums;
public enum AffiliateStatus { Pending, Approved, Suspended, Rejected }
