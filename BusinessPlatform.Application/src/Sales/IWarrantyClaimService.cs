using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Sales;

/// <summary>Warranty claims desk.</summary>
public interface IWarrantyClaimService
{
    /// <summary>Typeahead — case-insensitive serial-/product-/code-substring matches, then
    /// party name/phone matches.</summary>
    Task<IReadOnlyList<WarrantyLookupItem>> LookupAsync(string query, CancellationToken ct);

    /// <summary>
    /// Paged list of claims; the full claim, with its status, is fetched by id.
    /// </summary>
    Task<PagedResult<WarrantyClaimListItem>> ListAsync(PageRequest page, CancellationToken ct);
    Task<Result<WarrantyClaimDto>> GetAsync(Guid id, CancellationToken ct);

    // --- Intake ---
    Task<Result<WarrantyClaimDto>> CreateAsync(CreateWarrantyClaim input, CancellationToken ct);

    // --- Handoff / return ---
    Task<Result<WarrantyClaimDto>> SendToVendorAsync(Guid id, SendClaimToVendor input, CancellationToken ct);
    /// <summary>
    /// Replacing from stock resolves a claim from the shop's own stock without waiting on the
    /// vendor.
    /// </summary>
    Task<Result<WarrantyClaimDto>> ReplaceFromStockAsync(Guid id, ReplaceClaimFromStock input, CancellationToken ct);
    /// <summary>
    /// Records the item coming back from the vendor after a send-to-vendor step.
    /// </summary>
    Task<Result<WarrantyClaimDto>> BackFromVendorAsync(Guid id, ClaimBackFromVendor input, CancellationToken ct);
    /// <summary>
    /// The vendor refused the claim; this is a separate step from the desk's own rejection.
    /// </summary>
    Task<Result<WarrantyClaimDto>> VendorRejectedAsync(Guid id, ClaimVendorRejected input, CancellationToken ct);

    // --- Resolution ---
    Task<Result<WarrantyClaimDto>> DeliverAsync(Guid id, DeliverClaim input, CancellationToken ct);
    /// <summary>
    /// The desk's own rejection, as distinct from a vendor rejection.
    /// </summary>
    Task<Result<WarrantyClaimDto>> RejectAsync(Guid id, RejectClaim input, CancellationToken ct);

    /// <summary>Admin-only — reverses the most recent completed step and
    /// restores the claim to its previous status.</summary>
    Task<Result<WarrantyClaimDto>> UndoStepAsync(Guid id, UndoClaimStep input, CancellationToken ct);
}
