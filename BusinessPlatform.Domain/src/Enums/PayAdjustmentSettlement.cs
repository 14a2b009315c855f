/*
 * Whether a pay adjustment is paid now or with payroll.
 */
namespace BusinessPlatform.Domain.Enums;
public enum PayAdjustmentSettlement { PayNow = 0, WithPayroll = 1 }
