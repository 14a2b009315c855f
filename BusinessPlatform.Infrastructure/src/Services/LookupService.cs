/*
 * Manages lookup rows, each filed under a type string, through an Entity Framework context. It can
 * list the distinct types, list rows with an optional type filter, and create, update or delete
 * single rows. Types are trimmed and lower-cased before they are stored or matched, names are
 * trimmed, and a name must be unique within its type.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Parameters;
using BusinessPlatform.Domain.Parameters;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed class LookupService(AppDbContext db) : ILookupService
{
    private static LookupDto Map(Lookup l) =>
        new(l.Id, l.Type, l.Name, l.Code, l.SortOrder, l.IsActive);

    public async Task<IReadOnlyList<string>> ListTypesAsync(CancellationToken ct) =>
        await db.Lookups.AsNoTracking().Select(l => l.Type).Distinct().OrderBy(t => t).ToListAsync(ct);

    public async Task<IReadOnlyList<LookupDto>> ListAsync(string? type, CancellationToken ct)
    {
        var q = db.Lookups.AsNoTracking();
        // A null or blank type lists rows of every type. Otherwise the filter is normalized, so "
        // Color " matches a stored "color".
        if (!string.IsNullOrWhiteSpace(type))
        {
            var t = Normalize(type);
            q = q.Where(l => l.Type == t);
        }
        // Rows are ordered by type, then SortOrder, with Name breaking ties between equal sort
        // orders.
        return await q.OrderBy(l => l.Type).ThenBy(l => l.SortOrder).ThenBy(l => l.Name)
                      .Select(l => Map(l)).ToListAsync(ct);
    }

    public async Task<Result<LookupDto>> CreateAsync(SaveLookup input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Type))
            return Error.Validation("Parameter type is required.");
        if (string.IsNullOrWhiteSpace(input.Name))
            return Error.Validation("Parameter name is required.");

        var type = Normalize(input.Type);
        var name = input.Name.Trim();

        // The duplicate check uses the normalized type and trimmed name, so a request for "
        // Color"/"Red " collides with an existing color/Red row.
        if (await db.Lookups.AnyAsync(l => l.Type == type && l.Name == name, ct))
            return Error.Conflict($"'{name}' already exists under '{type}'.");

        var entity = new Lookup
        {
            Type = type,
            Name = name,
            Code = input.Code?.Trim(),
            SortOrder = input.SortOrder,
            IsActive = input.IsActive,
        };
        db.Lookups.Add(entity);
        await db.SaveChangesAsync(ct);
        return Result.Success(Map(entity));
    }

    public async Task<Result<LookupDto>> UpdateAsync(Guid id, SaveLookup input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Name))
            return Error.Validation("Parameter name is required.");

        var l = await db.Lookups.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (l is null) return Error.NotFound("Parameter not found.");

        var name = input.Name.Trim();
        // The check excludes the row itself, so saving a row under its unchanged name is not a
        // conflict. It uses the stored type because updates never change the type.
        var dup = await db.Lookups.AnyAsync(x => x.Type == l.Type && x.Name == name && x.Id != id, ct);
        if (dup) return Error.Conflict($"'{name}' already exists under '{l.Type}'.");

        l.Name = name;
        // A null Code clears the stored code rather than keeping the old one.
        l.Code = input.Code?.Trim();
        l.SortOrder = input.SortOrder;
        l.IsActive = input.IsActive;
        await db.SaveChangesAsync(ct);
        return Result.Success(Map(l));
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct)
    {
        var l = await db.Lookups.FirstOrDefaultAsync(x => x.Id == id, ct);
        // A missing id yields a NotFound failure, and nothing is removed.
        if (l is null) return Result.Failure(Error.NotFound("Parameter not found."));
        db.Lookups.Remove(l);
        await db.SaveChangesAsync(ct);
        return Result.Success();
    }

    private static string Normalize(string type) => type.Trim().ToLowerInvariant();
}
