/*
 * Billing periods; values are implicit, so Quarterly is 2 and HalfYearly is 3, after Yearly.
 */
using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Enums;

public enum BillingCycle { Monthly, Yearly, Quarterly, HalfYearly }
