/*
 * Creates a PostgreSQL table of checkout attempts with three indexes when applied, and drops the
 * table when rolled back. Each attempt has contact fields, product and plan details, an amount
 * with currency, visit timestamps and counts, a status and an optional note.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Migrations;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260912093000_CheckoutAttempts")]
    public partial class CheckoutAttempts : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only Id, Kind, Product, Value, CurrencyCode, the start and last-seen times, Visits
            // and Status are required. Status is stored as an integer. Value as numeric(18,4)
            // keeps 14 digits before the point and 4 after, such as 12345.6789.
            migrationBuilder.CreateTable(
                name: "checkout_attempts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ClientRef = table.Column<Guid>(type: "uuid", nullable: true),
                    Phone = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    Email = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    FullName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Kind = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    Product = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    PlanName = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    BillingCycle = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                    Value = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CurrencyCode = table.Column<string>(type: "character varying(3)", maxLength: 3, nullable: false),
                    StartedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    LastSeenAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Visits = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    ContactedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    // The migration sets no database default for Id, so each insert must supply
                    // the Guid.
                    table.PrimaryKey("PK_checkout_attempts", x => x.Id);
                });

            // Uniqueness applies only to non-null ClientRef values, so any number of rows may lack
            // one, but a second row with the same value fails on insert. The column name is
            // double-quoted in the filter because PostgreSQL folds unquoted identifiers to
            // lowercase.
            migrationBuilder.CreateIndex(
                name: "IX_checkout_attempts_ClientRef",
                table: "checkout_attempts",
                column: "ClientRef",
                unique: true,
                filter: "\"ClientRef\" IS NOT NULL");

            // Status leads the key, so the index serves lookups by Status, optionally narrowed or
            // ordered by LastSeenAtUtc. It does not help queries on LastSeenAtUtc alone.
            migrationBuilder.CreateIndex(
                name: "IX_checkout_attempts_Status_LastSeenAtUtc",
                table: "checkout_attempts",
                columns: new[] { "Status", "LastSeenAtUtc" });

            // The index is non-unique, so one user can own many attempts.
            migrationBuilder.CreateIndex(
                name: "IX_checkout_attempts_UserId",
                table: "checkout_attempts",
                column: "UserId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table removes its indexes and every stored attempt.
            migrationBuilder.DropTable(
                name: "checkout_attempts");
        }
    }
}
