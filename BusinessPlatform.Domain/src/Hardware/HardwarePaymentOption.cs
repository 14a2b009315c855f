/*
 * Lists how a hardware order is paid: on delivery, fully in advance, or partly in advance.
 */
namespace BusinessPlatform.Domain.Hardware;

public enum HardwarePaymentOption
{
    CashOnDelivery = 0, FullAdvance = 1, PartialAdvance = 2
}
