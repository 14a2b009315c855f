namespace BusinessPlatform.Infrastructure.Persistence;

using System;
using BusinessPlatform.Application.Common;
using Microsoft.EntityFrameworkCore;
using Npgsql;

/// <summary>
/// Shared recovery for the IMEI / serial concurrency rules, enforced by the filtered
/// unique indexes on product_serials rather than an application pre-check.
///
/// Catching the violation here turns it back into a readable message, and keeps
/// subsequent SaveChanges on this context from seeing the stale row state the failed
/// save left behind.
/// </summary>
internal static class ConcurrencySafeSave
{
    /// <summary>
    /// Exposed so callers can pass it as the conflict message when saving normalized phone numbers.
    /// </summary>
    public const string PhoneRace =
        "This mobile number was just saved for another party at the same moment. Please try again.";
    public const string SerialRace =
        "The same IMEI / serial was being recorded by another entry at this moment. Please try again.";

    /// <summary>Unique violation on a ClientRef index.</summary>
    public static bool IsClientRefDuplicate(this DbUpdateException ex) =>
        ex.InnerException is PostgresException { SqlState: "23505" } pg
        && pg.ConstraintName?.Contains("ClientRef", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>Unique violation on a product_serials index.</summary>
    public static bool IsSerialDuplicate(this DbUpdateException ex) =>
        ex.InnerException is PostgresException { SqlState: "23505" } pg
        && pg.ConstraintName?.Contains("product_serials", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>Unique violation on a normalized phone number index.</summary>
    public static bool IsPhoneDuplicate(this DbUpdateException ex) =>
        ex.InnerException is PostgresException { SqlState: "23505" } pg
        && pg.ConstraintName?.Contains("PhoneNormalized", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Maps an optimistic-concurrency failure to the caller's message and a product_serials unique
    /// violation to SerialRace; any other exception propagates unchanged.
    /// </summary>
    public static async Task<Result> SaveGuardedAsync(
        this AppDbContext db, string conflictMessage, CancellationToken ct)
    {
        try
        {
            await db.SaveChangesAsync(ct);
            return Result.Success();
        }
        catch (DbUpdateConcurrencyException)
        {
            // Detaches every tracked entity, including unrelated pending changes, so a later save
            // on this context starts from an empty tracker.
            db.ChangeTracker.Clear();
            return Result.Failure(Error.Concurrency(conflictMessage));
        }
        // Serial only; other unique violations propagate.
        catch (DbUpdateException ex) when (ex.IsSerialDuplicate())
        {
            db.ChangeTracker.Clear();
            return Result.Failure(Error.Concurrency(SerialRace));
        }
    }
}
