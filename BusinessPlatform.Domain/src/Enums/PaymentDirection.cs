/*
 * Whether a payment comes in or goes out.
 */
namespace BusinessPlatform.Domain.Enums;

public enum PaymentDirection
{
    In,
    Out
}
