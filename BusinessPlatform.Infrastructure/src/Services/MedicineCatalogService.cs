/*
 * Searches and fetches medicine records through Entity Framework Core, projecting rows to
 * MedicineDto without change tracking. Search trims the query, narrows rows with case-insensitive
 * ILIKE filters, then ranks and caps them; lookup by id returns a not-found error when no row
 * matches.
 */
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed class MedicineCatalogService : IMedicineCatalogService
{
    private readonly AppDbContext _db;

    public MedicineCatalogService(AppDbContext db) => _db = db;

    public async Task<IReadOnlyList<MedicineDto>> SearchAsync(string query, int take, CancellationToken ct)
    {
        var q = query?.Trim() ?? "";
        // Queries shorter than two characters after trimming, including null, return an empty list
        // without touching the database.
        if (q.Length < 2) return Array.Empty<MedicineDto>();
        // Limits result size to 1..50, so 0 becomes 1 and 200 becomes 50.
        take = Math.Clamp(take, 1, 50);

        // Every search pattern must match (ILIKE) against the prebuilt search text.
        // Ordered by name match first, then generic-name match, then name prefix, then name.
        var pattern = "%" + Escape(q) + "%";
        var prefix = Escape(q) + "%";
        var f = _db.Medicines.AsNoTracking();
        foreach (var p in SearchTerms.Patterns(q))
        {
            var word = p;
            // Backslash is passed as the ILIKE escape character, matching Escape, so a literal %
            // or _ in the user's text doesn't act as a wildcard.
            f = f.Where(m => EF.Functions.ILike(m.SearchText, word, "\\"));
        }

        var list = await f
            .OrderBy(m => EF.Functions.ILike(m.Name, pattern) ? 0
                : (m.GenericName != null && EF.Functions.ILike(m.GenericName, pattern)) ? 1 : 2)
            .ThenBy(m => EF.Functions.ILike(m.Name, prefix) ? 0 : 1)
            .ThenBy(m => m.Name)
            .Take(take)
            .Select(m => new MedicineDto(
                m.Id, m.Name, m.Strength, m.DosageForm, m.GenericName, m.CompanyName,
                m.UnitPrice, m.StripPrice, m.UnitsPerStrip, m.PackSize, m.PackPrice))
            .ToListAsync(ct);

        return list;
    }

    public async Task<Result<MedicineDto>> GetAsync(Guid id, CancellationToken ct)
    {
        var dto = await _db.Medicines.AsNoTracking().Where(x => x.Id == id)
            .Select(m => new MedicineDto(
                m.Id, m.Name, m.Strength, m.DosageForm, m.GenericName, m.CompanyName,
                m.UnitPrice, m.StripPrice, m.UnitsPerStrip, m.PackSize, m.PackPrice))
            .FirstOrDefaultAsync(ct);
        return dto is null ? Error.NotFound("Medicine not found.") : Result.Success(dto);
    }

    /// <summary>
    /// Backslash is escaped first so the backslashes added for % and _ aren't doubled again; 5%_a
    /// becomes 5\%\_a.
    /// </summary>
    private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
}
