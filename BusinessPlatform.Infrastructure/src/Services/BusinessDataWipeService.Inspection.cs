using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class BusinessDataWipeService
{
    /// <summary>Every foreign key of <paramref name="clr"/> pointing into another tenant table, keeping only the targets the caller names.</summary>
    private IEnumerable<IForeignKey> ReferencesInto(Type clr, Func<Type, bool> target)
    {
        var entityType = _db.Model.FindEntityType(clr);
        if (entityType is null) yield break;

        foreach (var fk in entityType.GetForeignKeys())
        {
            var referenced = fk.PrincipalEntityType.ClrType;
            // Self-references are not returned, because nulling a table's own keys cannot unblock
            // the delete of another table.
            if (referenced != clr && typeof(ITenantEntity).IsAssignableFrom(referenced) && target(referenced))
                yield return fk;
        }
    }

    /// <summary>
    /// In every tenant table the plan keeps, null the optional foreign keys that point into a table the plan deletes, for this
    /// business only, so the deletes are not stopped by rows that survive.
    /// </summary>
    private async Task DetachKeptReferencesAsync(HashSet<Type> plan, Guid businessId, CancellationToken ct)
    {
        foreach (var entityType in _db.Model.GetEntityTypes())
        {
            var clr = entityType.ClrType;
            // Only surviving tenant tables are touched; tables the plan deletes are removed
            // outright anyway.
            if (entityType.IsOwned() || plan.Contains(clr) || !typeof(ITenantEntity).IsAssignableFrom(clr))
                continue;

            var table = entityType.GetTableName();
            if (table is null)
                continue;

            var store = StoreObjectIdentifier.Table(table, entityType.GetSchema());
            // Required keys cannot be nulled, so a kept row that holds one will still block its
            // target's delete.
            foreach (var fk in ReferencesInto(clr, plan.Contains).Where(f => !f.IsRequired))
            {
                var columns = fk.Properties.Select(p => p.GetColumnName(store)).Where(c => c != null).ToList();
                if (columns.Count == 0) continue;

                // For a two-column key this gives SET "a" = NULL, "b" = NULL WHERE "BusinessId" =
                // {0} AND ("a" IS NOT NULL OR "b" IS NOT NULL). Rows that are already null are not
                // rewritten.
                var statement = $"UPDATE \"{entityType.GetSchema() ?? "public"}\".\"{table}\" SET {string.Join(", ",
                    columns.Select(c => "\"" + c + "\" = NULL"))} " +
                    $"WHERE \"BusinessId\" = {{0}} AND ({string.Join(" OR ", columns.Select(c => "\"" + c + "\" IS NOT NULL"))})";
                await _db.Database.ExecuteSqlRawAsync(statement, [businessId], ct);
            }
        }
    }
}
