/*
 * How a payment is made; Other is fixed at 99.
 */
namespace BusinessPlatform.Domain.Enums;

public enum PaymentMethod
{
    Cash,
    Bank,
    MobileMoney,
    Card,
    Cheque,
    Other = 99
}
