using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Catalog;

/// <summary>
/// Combo CRUD.
/// </summary>
public interface IComboService
{
    /// <summary>
    /// Every combo with its headline counts, so the screen's Components and Stock
    /// columns are not an N+1 fan-out of <see cref="GetAsync"/>.
    /// </summary>
    Task<IReadOnlyList<ComboListItem>> ListAsync(CancellationToken ct);

    /// <summary>
    /// Returns the full component detail that the list keeps down to counts.
    /// </summary>
    Task<Result<ComboDto>> GetAsync(Guid id, CancellationToken ct);

    Task<Result<ComboDto>> CreateAsync(SaveCombo input, CancellationToken ct);

    Task<Result<ComboDto>> UpdateAsync(Guid id, SaveCombo input, CancellationToken ct);

    /// <summary>
    /// Unknown ids come back as a failed Result rather than an exception.
    /// </summary>
    Task<Result> DeleteAsync(Guid id, CancellationToken ct);
}
