using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Catalog;

/// <summary>
/// Barcode ownership. Scanning resolves a code to its owning <i>concrete sellable
/// item</i>: a product's own, or any variant's. This is what the POS calls on a
/// scan, so it never loads the whole catalogue.
/// </summary>
public interface IBarcodeService
{
    /// <summary>Every owned code mapped to the label of what it identifies.</summary>
    Task<IReadOnlyList<BarcodeMapEntry>> MapAsync(CancellationToken ct);

    /// <summary>
    /// Resolve a scanned code to the pickable item it identifies, fully priced.
    /// </summary>
    Task<Result<BarcodeResolveDto>> ResolveAsync(string code, CancellationToken ct);

    /// <summary>Every product's own and variant codes, for the management screen.
    /// Product first, then variants.</summary>
    Task<IReadOnlyList<ProductBarcodesDto>> ListByProductAsync(CancellationToken ct);

    /// <summary>Add a code to the product itself, or to one of its variants.</summary>
    Task<Result<BarcodeDto>> AddAsync(AddBarcodeInput input, CancellationToken ct);

    /// <summary>
    /// Deletes a single code by its own id, whether a product or a variant owns it.
    /// </summary>
    Task<Result> DeleteAsync(Guid id, CancellationToken ct);

    /// <summary>
    /// Generate a code for every barcode-less product and barcode-less variant.
    /// Returns how many codes were generated.
    /// </summary>
    Task<Result<int>> GenerateMissingAsync(CancellationToken ct);
}
