using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Tenancy;

/// <summary>Business Eye owns its own defaults (business default, registers, posting mode). Gated
/// under the "business_eye" product and its manage screens. Write ops require the same local
/// membership TenantContext resolved.</summary>
public interface ISettingsService
{
    /// <summary>
    /// Reads the active business resolved by the tenant context, not a business passed in.
    /// </summary>
    Task<BusinessSettingsDto> GetAsync(CancellationToken ct);

    /// <summary>Replace the growable settings slice. The caller must be an ACTIVE member of the
    /// active business; settings are per-business, shared by all staff.</summary>
    Task<Result<BusinessSettingsDto>> UpdateAsync(BusinessSettingsDto input, CancellationToken ct);

    /// <summary>The invoice layout and pad, read from the settings row <see cref="GetAsync"/> already
    /// maps — no second query of the same table.</summary>
    Task<InvoicePrintSettingsDto> GetPrintSettingsAsync(CancellationToken ct);

    /// <summary>
    /// Writes to the same settings row GetAsync reads.
    /// </summary>
    Task<Result<InvoicePrintSettingsDto>> UpdatePrintSettingsAsync(InvoicePrintSettingsDto input, CancellationToken ct);
    /// <summary>
    /// The hidden-report set for the active business.
    /// </summary>
    Task<NavigationSettingsDto> GetNavigationAsync(CancellationToken ct);

    /// <summary>Replaces the active business's set of hidden reports. Owner-only, where the revenue,
    /// expense and receipt reports live instead of sitting behind a settings screen.</summary>
    Task<Result<NavigationSettingsDto>> UpdateNavigationAsync(NavigationSettingsDto input, CancellationToken ct);
}
