/*
 * Repeat intervals for RecurringInvoice; EveryNMonths takes its N from IntervalCount.
 */
namespace BusinessPlatform.Domain.Enums;
public enum RecurrenceInterval { Weekly, Monthly, Quarterly, Yearly, EveryNMonths }
