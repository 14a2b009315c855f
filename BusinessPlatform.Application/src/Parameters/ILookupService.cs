using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Parameters;

/// <summary>The omnibus lookup codebook (country, district, upazila, union, signup types and
/// company/MoU/customer groups all live here under different <c>Type</c> keys; historically there was no single place to list,
/// rename, weight, disable, delete or create a new type, so every new lookup was a schema change — this normalises that, by
/// table, behind one tiny module).</summary>
public interface ILookupService
{
    /// <summary>Every distinct <c>Type</c> key in use, ordered — the editor's list of lookup tables.</summary>
    Task<IReadOnlyList<string>> ListTypesAsync(CancellationToken ct);

    /// <summary>Rows of that type, watch-ordered.</summary>
    Task<IReadOnlyList<LookupDto>> ListAsync(string type, CancellationToken ct);

    /// <summary>Create a row (Bengali name allowed). Nothing else is touched, so it's safe to call at any cutoff.</summary>
    Task<Result<LookupDto>> CreateAsync(SaveLookup input, CancellationToken ct);

    /// <summary>Rename / re-order / re-weight — the row's Type is fixed; you edit <i>into</i> its table, you don't move a
    /// value between lookups (FKs by <c>Type</c>, like every Module 9 module with seeded data, match by name/key everywhere,
    /// so a value can only legitimately exist once).</summary>
    Task<Result<LookupDto>> UpdateAsync(Guid id, SaveLookup input, CancellationToken ct);

    /// <summary>Delete when reversible (fewer references than <see cref="LookupReferences.MaxReversibleReferences"/> across
    /// <see cref="LookupReferences.ForType"/>'s known string-keyed FK surfaces); otherwise
    /// <see cref="ConflictErrors.LookupReferencedCannotDelete"/> and the operator stops here or retypes anyway.</summary>
    Task<Result> DeleteAsync(Guid id, CancellationToken ct);
}
