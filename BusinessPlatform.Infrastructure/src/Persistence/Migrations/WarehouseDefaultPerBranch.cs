#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

/// <summary>
/// Warehouses now belong to a branch, and each branch may have at most one
/// preferred ("default") warehouse — the partial unique index below is what
/// the "one default per branch" rule actually relies on.
///
/// Backfill order matters: unplaced warehouses (BranchId null — every
/// pre-existing one, since BranchId is new) are pinned to their business's
/// default branch FIRST, so the dedupe below can only fire on genuine
/// duplicates within a business+branch pair, never on legacy unplaced rows
/// that would otherwise have collided with each other on BranchId IS NULL.
/// </summary>
[DbContext(typeof(AppDbContext))]
[Migration("20261010110126_WarehouseDefaultPerBranch")]
public partial class WarehouseDefaultPerBranch : Migration
{
    /// <summary>
    /// The three updates must run before the index is created. Example: a branch with two default
    /// warehouses, an inactive one created first and an active one created later, keeps the active
    /// one, because IsActive DESC ranks ahead of CreatedAtUtc. Deleted rows are ignored by every
    /// step and by the index filter.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Step 1: give every existing unplaced warehouse its business's
        // default branch. Has to run before step 2's dedupe; already-placed
        // rows are left completely alone.
        migrationBuilder.Sql(@"
UPDATE warehouses w SET ""BranchId"" = br.""Id"", ""UpdatedAtUtc"" = now()
FROM branches br
WHERE br.""BusinessId"" = w.""BusinessId"" AND br.""IsDefault"" AND NOT br.""IsDeleted"" AND w.""BranchId"" IS NULL;
", suppressTransaction: false);

        // Step 2: at most one default warehouse per (BusinessId, BranchId)
        // among non-deleted rows — keep the active/earliest one, unset the
        // rest.
        migrationBuilder.Sql(@"
UPDATE warehouses w SET ""IsDefault"" = false, ""UpdatedAtUtc"" = now()
FROM (
    SELECT ""Id"", row_number() OVER (PARTITION BY ""BusinessId"", ""BranchId"" ORDER BY ""IsActive"" DESC, ""CreatedAtUtc"", ""Id"") AS rn
    FROM warehouses WHERE ""IsDefault"" AND NOT ""IsDeleted""
) d
WHERE d.""Id"" = w.""Id"" AND d.rn > 1;
", suppressTransaction: false);

        // Step 3: for any business+branch pair that has at least one active
        // warehouse but NO default, pin the earliest-created active one
        // as default — otherwise a backfilled branch's warehouses would be
        // unreachable by the "default" lookup until someone explicitly
        // promotes one.
        migrationBuilder.Sql(@"
UPDATE warehouses w SET ""IsDefault"" = true, ""UpdatedAtUtc"" = now()
FROM (
    SELECT DISTINCT ON (""BusinessId"", ""BranchId"") ""Id""
    FROM warehouses x
    WHERE x.""IsActive"" AND NOT x.""IsDeleted"" AND x.""BranchId"" IS NOT NULL
      AND NOT EXISTS (SELECT 1 FROM warehouses y WHERE y.""BusinessId"" = x.""BusinessId"" AND y.""BranchId"" = x.""BranchId""
                      AND y.""IsDefault"" AND NOT y.""IsDeleted"")
    ORDER BY ""BusinessId"", ""BranchId"", ""CreatedAtUtc"", ""Id""
) f
WHERE f.""Id"" = w.""Id"";
", suppressTransaction: false);

        // NullsDistinct false makes rows with a null BranchId collide too, so a business can hold
        // at most one default among unplaced warehouses. This matches step 2, whose PARTITION BY
        // also groups null BranchIds together. The index build would fail if step 2 left any
        // duplicate default.
        migrationBuilder.CreateIndex(
            name: "ux_warehouses_default_per_branch",
            table: "warehouses",
            columns: new[] { "BusinessId", "BranchId" },
            unique: true,
            filter: "\"IsDefault\" AND NOT \"IsDeleted\"")
            .Annotation("Npgsql:NullsDistinct", false);
    }

    /// <summary>
    /// Only the index is removed. The backfilled BranchId values and the changed IsDefault flags
    /// stay as Up left them, because no step records their earlier values.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropIndex(
            name: "ux_warehouses_default_per_branch",
            table: "warehouses");
    }
}
