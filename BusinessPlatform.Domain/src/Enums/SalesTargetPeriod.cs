/*
 * Length of a sales target period, from monthly through yearly.
 */
namespace BusinessPlatform.Domain.Enums;
public enum SalesTargetPeriod { Monthly = 0, Quarterly = 1, HalfYearly = 2, Yearly = 3 }
