/*
 * Schema migration for PostgreSQL, run by EF Core, that adds branch, counter and counter-shift
 * tables and gives existing transaction and master tables optional links to them. Up first adds
 * thirteen nullable uuid columns to ten existing tables. It then creates the three new tables and
 * finally builds indexes over both the new columns and the new tables. Down drops the new tables,
 * then the indexes on existing tables, then the added columns. The link columns are plain uuid
 * values with no foreign-key constraint declared, so the database itself does not check that a
 * referenced branch, counter or shift exists.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddBranchesCountersShifts : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each added column is nullable with no default, so PostgreSQL fills every existing
            // row with NULL and the migration needs no backfill step. Rows created before this
            // migration stay unassigned until code sets the value, and making any of these columns
            // non-nullable later would require filling those NULLs first.
            migrationBuilder.AddColumn<Guid>(
                name: "BranchId",
                table: "warehouses",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "BranchId",
                table: "sales_returns",
                type: "uuid",
                nullable: true);

            // ShiftId is added only to sales_returns and sales_invoices, which are the two tables
            // that get the partial shift indexes further down.
            migrationBuilder.AddColumn<Guid>(
                name: "ShiftId",
                table: "sales_returns",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "BranchId",
                table: "sales_invoices",
                type: "uuid",
                nullable: true);

            // CounterId is added to sales_invoices alone: sales_returns receives a shift link but
            // no counter link, and no index is created on this column.
            migrationBuilder.AddColumn<Guid>(
                name: "CounterId",
                table: "sales_invoices",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ShiftId",
                table: "sales_invoices",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "BranchId",
                table: "purchases",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "BranchId",
                table: "purchase_returns",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "BranchId",
                table: "payments",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "BranchId",
                table: "journal_entries",
                type: "uuid",
                nullable: true);

            // warehouses, financial_accounts and business_members get BranchId but no index on it
            // here, whereas the sales, purchase, payment, journal and cashbook tables get a
            // BusinessId, BranchId, Date index below.
            migrationBuilder.AddColumn<Guid>(
                name: "BranchId",
                table: "financial_accounts",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "BranchId",
                table: "cashbook_entries",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "BranchId",
                table: "business_members",
                type: "uuid",
                nullable: true);

            // Branch rows carry audit columns and soft-delete fields (IsDeleted, DeletedAtUtc),
            // and only Id is keyed. Code and NumberPrefix are optional strings of up to 10
            // characters, so a branch may exist without a code.
            migrationBuilder.CreateTable(
                name: "branches",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    Code = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                    AddressLine = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    Phone = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    NumberPrefix = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                    IsDefault = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    DeletedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_branches", x => x.Id);
                });

            // Money columns use numeric(18,4), which allows up to 14 digits before the point and 4
            // after; an entered 1250.123456 is stored as 1250.1235. ClosingBook, CountedCash and
            // Difference are non-nullable, so every insert must supply them even while ClosedAtUtc
            // is still NULL. This table has no IsDeleted column. xmin is mapped as an EF Core row
            // version: updates compare it, and EF Core reports a concurrency conflict when another
            // transaction has changed the row.
            migrationBuilder.CreateTable(
                name: "counter_shifts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    CounterId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    CashAccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    OpenedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    OpenedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    OpeningFloat = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    OpeningBook = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    ClosedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ClosedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ClosingBook = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CountedCash = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Difference = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Denominations = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    Note = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_counter_shifts", x => x.Id);
                });

            // Unlike on branches, Code is required here (not null, up to 10 characters).
            // CashAccountId is mandatory while WarehouseId is optional.
            migrationBuilder.CreateTable(
                name: "counters",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false),
                    Code = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: false),
                    CashAccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    WarehouseId = table.Column<Guid>(type: "uuid", nullable: true),
                    RequireShift = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    DeletedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_counters", x => x.Id);
                });

            // These indexes are led by BusinessId, then BranchId, then Date, and serve lookups
            // scoped to one business and branch over a date range. Because BranchId is nullable,
            // rows left NULL by the column additions are still indexed, grouped under a NULL
            // branch.
            migrationBuilder.CreateIndex(
                name: "IX_sales_returns_BusinessId_BranchId_Date",
                table: "sales_returns",
                columns: new[] { "BusinessId", "BranchId", "Date" });

            // Partial index: only rows whose ShiftId is not NULL are stored, so returns without a
            // shift add nothing to its size. PostgreSQL uses it only when the query implies
            // ShiftId IS NOT NULL, for example through an equality on ShiftId.
            migrationBuilder.CreateIndex(
                name: "IX_sales_returns_BusinessId_ShiftId",
                table: "sales_returns",
                columns: new[] { "BusinessId", "ShiftId" },
                filter: "\"ShiftId\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_sales_invoices_BusinessId_BranchId_Date",
                table: "sales_invoices",
                columns: new[] { "BusinessId", "BranchId", "Date" });

            // Same partial shape as the sales_returns shift index, covering invoices linked to a
            // shift.
            migrationBuilder.CreateIndex(
                name: "IX_sales_invoices_BusinessId_ShiftId",
                table: "sales_invoices",
                columns: new[] { "BusinessId", "ShiftId" },
                filter: "\"ShiftId\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_purchases_BusinessId_BranchId_Date",
                table: "purchases",
                columns: new[] { "BusinessId", "BranchId", "Date" });

            migrationBuilder.CreateIndex(
                name: "IX_purchase_returns_BusinessId_BranchId_Date",
                table: "purchase_returns",
                columns: new[] { "BusinessId", "BranchId", "Date" });

            migrationBuilder.CreateIndex(
                name: "IX_payments_BusinessId_BranchId_Date",
                table: "payments",
                columns: new[] { "BusinessId", "BranchId", "Date" });

            migrationBuilder.CreateIndex(
                name: "IX_journal_entries_BusinessId_BranchId_Date",
                table: "journal_entries",
                columns: new[] { "BusinessId", "BranchId", "Date" });

            migrationBuilder.CreateIndex(
                name: "IX_cashbook_entries_BusinessId_BranchId_Date",
                table: "cashbook_entries",
                columns: new[] { "BusinessId", "BranchId", "Date" });

            // Codes are unique only among non-deleted branches, so a soft-deleted branch releases
            // its code for reuse within the same business. Code is nullable and PostgreSQL treats
            // NULLs as distinct in unique indexes, so any number of branches without a code may
            // coexist.
            migrationBuilder.CreateIndex(
                name: "IX_branches_BusinessId_Code",
                table: "branches",
                columns: new[] { "BusinessId", "Code" },
                unique: true,
                filter: "\"IsDeleted\" = false");

            // This unique index covers BusinessId alone, filtered to default, non-deleted rows, so
            // each business has at most one such branch. Setting IsDefault on a second live branch
            // fails with a unique violation unless the current default is cleared first. A
            // business with no default branch is allowed by this index.
            migrationBuilder.CreateIndex(
                name: "IX_branches_BusinessId_default",
                table: "branches",
                column: "BusinessId",
                unique: true,
                filter: "\"IsDefault\" = true AND \"IsDeleted\" = false");

            // These serve time-ordered shift listings per branch and per counter: with OpenedAtUtc
            // as the last column, a range or ORDER BY on it can follow the index within one
            // business and branch or counter.
            migrationBuilder.CreateIndex(
                name: "IX_counter_shifts_BusinessId_BranchId_OpenedAtUtc",
                table: "counter_shifts",
                columns: new[] { "BusinessId", "BranchId", "OpenedAtUtc" });

            migrationBuilder.CreateIndex(
                name: "IX_counter_shifts_BusinessId_CounterId_OpenedAtUtc",
                table: "counter_shifts",
                columns: new[] { "BusinessId", "CounterId", "OpenedAtUtc" });

            // Shift numbers are unique per business across all rows, with no status or deletion
            // filter, so a number cannot be reused even after its shift is closed.
            migrationBuilder.CreateIndex(
                name: "IX_counter_shifts_BusinessId_Number",
                table: "counter_shifts",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            // At most one row per business and counter may have Status 0. Inserting or updating a
            // second such row fails with a unique violation, while rows with any other Status are
            // not limited.
            migrationBuilder.CreateIndex(
                name: "IX_counter_shifts_one_open_per_counter",
                table: "counter_shifts",
                columns: new[] { "BusinessId", "CounterId" },
                unique: true,
                filter: "\"Status\" = 0");

            // This index is non-unique, so a branch may hold any number of counters.
            migrationBuilder.CreateIndex(
                name: "IX_counters_BusinessId_BranchId",
                table: "counters",
                columns: new[] { "BusinessId", "BranchId" });

            // Among non-deleted counters, each cash account belongs to at most one counter per
            // business. Soft-deleting a counter frees its account for another counter.
            migrationBuilder.CreateIndex(
                name: "IX_counters_BusinessId_CashAccountId",
                table: "counters",
                columns: new[] { "BusinessId", "CashAccountId" },
                unique: true,
                filter: "\"IsDeleted\" = false");

            // Because Code is not null, every live counter needs a distinct code within its
            // business. Uniqueness is per business, not per branch, so if one branch has a live
            // counter coded X, a counter in another branch of the same business cannot also use X.
            migrationBuilder.CreateIndex(
                name: "IX_counters_BusinessId_Code",
                table: "counters",
                columns: new[] { "BusinessId", "Code" },
                unique: true,
                filter: "\"IsDeleted\" = false");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The three new tables are dropped first. Dropping a table also removes its own
            // indexes, which is why only the indexes on pre-existing tables are dropped explicitly
            // below.
            migrationBuilder.DropTable(
                name: "branches");

            migrationBuilder.DropTable(
                name: "counter_shifts");

            migrationBuilder.DropTable(
                name: "counters");

            // These indexes are dropped before the columns they use. PostgreSQL removes an index
            // automatically when one of its columns is dropped, so dropping the columns first
            // would leave these DropIndex calls naming indexes that no longer exist, and they
            // would fail.
            migrationBuilder.DropIndex(
                name: "IX_sales_returns_BusinessId_BranchId_Date",
                table: "sales_returns");

            migrationBuilder.DropIndex(
                name: "IX_sales_returns_BusinessId_ShiftId",
                table: "sales_returns");

            migrationBuilder.DropIndex(
                name: "IX_sales_invoices_BusinessId_BranchId_Date",
                table: "sales_invoices");

            migrationBuilder.DropIndex(
                name: "IX_sales_invoices_BusinessId_ShiftId",
                table: "sales_invoices");

            migrationBuilder.DropIndex(
                name: "IX_purchases_BusinessId_BranchId_Date",
                table: "purchases");

            migrationBuilder.DropIndex(
                name: "IX_purchase_returns_BusinessId_BranchId_Date",
                table: "purchase_returns");

            migrationBuilder.DropIndex(
                name: "IX_payments_BusinessId_BranchId_Date",
                table: "payments");

            migrationBuilder.DropIndex(
                name: "IX_journal_entries_BusinessId_BranchId_Date",
                table: "journal_entries");

            migrationBuilder.DropIndex(
                name: "IX_cashbook_entries_BusinessId_BranchId_Date",
                table: "cashbook_entries");

            // Dropping these columns discards every branch, counter and shift link stored in them.
            // Running Up again restores the columns with NULL in every row.
            migrationBuilder.DropColumn(
                name: "BranchId",
                table: "warehouses");

            migrationBuilder.DropColumn(
                name: "BranchId",
                table: "sales_returns");

            migrationBuilder.DropColumn(
                name: "ShiftId",
                table: "sales_returns");

            migrationBuilder.DropColumn(
                name: "BranchId",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "CounterId",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "ShiftId",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "BranchId",
                table: "purchases");

            migrationBuilder.DropColumn(
                name: "BranchId",
                table: "purchase_returns");

            migrationBuilder.DropColumn(
                name: "BranchId",
                table: "payments");

            migrationBuilder.DropColumn(
                name: "BranchId",
                table: "journal_entries");

            migrationBuilder.DropColumn(
                name: "BranchId",
                table: "financial_accounts");

            migrationBuilder.DropColumn(
                name: "BranchId",
                table: "cashbook_entries");

            migrationBuilder.DropColumn(
                name: "BranchId",
                table: "business_members");
        }
    }
}
