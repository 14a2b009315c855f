/*
 * Lists platform cost categories; Other takes 9, leaving a gap after Sms (6).
 */
namespace BusinessPlatform.Domain.Subscriptions;

public enum PlatformCostCategory
{
    Salary = 0,
    Hosting = 1,
    Website = 2,
    Marketing = 3,
    Software = 4,
    Office = 5,
    Sms = 6,
    Other = 9
}
