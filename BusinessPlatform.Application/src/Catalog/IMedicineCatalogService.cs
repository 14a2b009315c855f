using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Catalog;

/// <summary>
/// Medicine-catalogue reads. The catalogue feeds the POS product grid and the
/// Purchase Recommended Restock list.
/// </summary>
public interface IMedicineCatalogService
{
    /// <summary>
    /// Pick-list search, returning at most <paramref name="take"/> medicines.
    /// </summary>
    Task<IReadOnlyList<MedicineDto>> SearchAsync(string query, int take, CancellationToken ct);

    /// <summary>
    /// A missing medicine comes back as a failed Result, while search simply returns fewer rows.
    /// </summary>
    Task<Result<MedicineDto>> GetAsync(Guid id, CancellationToken ct);
}
