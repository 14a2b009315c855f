#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    using BusinessPlatform.Infrastructure.Persistence;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260827093000_AddSubscriptionAdminControls")]
    public partial class AddSubscriptionAdminControls : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both columns are nullable, so existing subscriptions get nulls and need no backfill.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "SuspendedAtUtc",
                table: "subscriptions",
                type: "timestamp with time zone",
                nullable: true);

            // PostgreSQL rejects a reason longer than 500 characters with an error rather than
            // truncating it.
            migrationBuilder.AddColumn<string>(
                name: "SuspensionReason",
                table: "subscriptions",
                type: "character varying(500)",
                maxLength: 500,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting discards any recorded suspension times and reasons.
            migrationBuilder.DropColumn(
                name: "SuspendedAtUtc",
                table: "subscriptions");

            migrationBuilder.DropColumn(
                name: "SuspensionReason",
                table: "subscriptions");
        }
    }
}
