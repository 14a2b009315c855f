/*
 * Payment channels for a subscription; Other is fixed at 99.
 */
using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Enums;

public enum SubscriptionPaymentProvider
{
    BkashManual,
    BkashApi,
    NagadManual,
    SslCommerz,
    Other = 99
}
