namespace BusinessPlatform.Application.Tenancy;

/// <summary>
/// Called after a business's tenant data has been erased, once per business. The core Business
/// Eye tenant database has no year DB — but the distribution house does, per packaging year, and a
/// PURGE that left its packing history behind would put the same barcodes straight back on sale. So
/// the business purge asks, and a service that keeps its own per-business data answers.
///
/// It takes user ids, not a PDL: everything else a purge removes is addressed by column, and a year
/// database is not addressed that way at all.
/// </summary>
public interface IBusinessPurgeHook
{
    /// <summary>
    /// Runs once per business after tenant erasure; keyed by member user ids because the year
    /// databases are not addressed by column.
    /// </summary>
    Task AfterPurgeAsync(Guid businessId, IReadOnlyCollection<Guid> memberUserIds, CancellationToken ct);
}
