using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Tenancy;

/// <summary>Which business types default to installment (EMI) sales on:
/// phone shops, phone service, electronics and motorcycle dealers. Every
/// other type defaults off.</summary>
public static class EmiDefaults
{
    /// <summary>
    /// A null type matches none of the patterns, so it defaults off like every unlisted type.
    /// </summary>
    public static bool OnFor(BusinessType? type) =>
        type is BusinessType.SinglePhoneShop or BusinessType.PhoneService or BusinessType.Electronics or BusinessType.MotorcycleAgency;
}
