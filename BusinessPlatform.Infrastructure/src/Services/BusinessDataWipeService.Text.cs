/*
 * Deletes a business's rows from one entity type's table, and names tables for the wipe preview.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class BusinessDataWipeService
{
    /// <summary>
    /// Reflection closes DeleteSetAsync over a runtime Type, because Set&lt;T&gt; needs a generic
    /// argument.
    /// </summary>
    private Task<int> DeleteAsync(Type clr, Guid businessId, CancellationToken ct)
        => (Task<int>)typeof(BusinessDataWipeService).GetMethod(nameof(DeleteSetAsync), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .MakeGenericMethod(clr).Invoke(this, [businessId, ct])!;

    /// <summary>
    /// One bulk SQL DELETE that bypasses query filters and returns the affected row count.
    /// </summary>
    private Task<int> DeleteSetAsync<T>(Guid businessId, CancellationToken ct) where T : class, ITenantEntity
        => _db.Set<T>().IgnoreQueryFilters().Where(e => e.BusinessId == businessId).ExecuteDeleteAsync(ct);

    /// <summary>
    /// Falls back to the CLR type name when the type is unmapped or has no table.
    /// </summary>
    private string TableName(Type clr)
        => _db.Model.FindEntityType(clr)?.GetTableName() ?? clr.Name;
}
