/*
 * Reasons an SMS credit balance changes, from plan grants and purchases through to expiry.
 */
namespace BusinessPlatform.Domain.Enums;
public enum SmsCreditKind { PlanGrant = 0, Purchase = 1, AdminAdjustment = 2, Refund = 3, Expiry = 4 }
