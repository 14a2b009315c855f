/*
 * Extends the schema for desktop license sales. Up adds four non-nullable columns to plans (a
 * device count and three prices). It then creates the desktop_license_payments table with a
 * primary key, a foreign key to desktop_licenses and three indexes. Down reverses all of it,
 * dropping the payments table first and then the four plan columns. The Migration attribute ties
 * this class to the AppDbContext model, and its identifier places it in that context's migration
 * sequence.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BusinessPlatform.Infrastructure.Persistence;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

[DbContext(typeof(AppDbContext))][Migration("20260929122427_AddDesktopLicenseSales")]public partial class AddDesktopLicenseSales:Migration{
/// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Since the column is non-nullable, the default of 0 is written into every existing plans
        // row when the column is added.
        migrationBuilder.AddColumn<int>(
            name: "DesktopDevices",
            table: "plans",
            type: "integer",
            nullable: false,
            defaultValue: 0);

        // numeric(18,4) holds up to 14 digits before the point and 4 after, so a price such as
        // 12.3456 is stored exactly; existing plans get 0.
        migrationBuilder.AddColumn<decimal>(
            name: "PriceDesktopCloudYearly",
            table: "plans",
            type: "numeric(18,4)",
            precision: 18,
            scale: 4,
            nullable: false,
            defaultValue: 0m);

        // Same type and zero default as the yearly price, so existing plans read as priced at 0
        // until updated.
        migrationBuilder.AddColumn<decimal>(
            name: "PriceDesktopLifetime",
            table: "plans",
            type: "numeric(18,4)",
            precision: 18,
            scale: 4,
            nullable: false,
            defaultValue: 0m);

        // Kept as a separate column beside PriceDesktopLifetime, with the same precision and zero
        // default.
        migrationBuilder.AddColumn<decimal>(
            name: "PriceDesktopLifetimeList",
            table: "plans",
            type: "numeric(18,4)",
            precision: 18,
            scale: 4,
            nullable: false,
            defaultValue: 0m);

        // Amount uses numeric(18,2), two decimal places, unlike the four-place plan prices.
        // LicenseId is nullable, so a payment row can exist with no license attached.
        migrationBuilder.CreateTable(
            name: "desktop_license_payments",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                LicenseId = table.Column<Guid>(type: "uuid", nullable: true),
                Purpose = table.Column<int>(type: "integer", nullable: false),
                Status = table.Column<int>(type: "integer", nullable: false),
                Method = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                MethodLabel = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                Amount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                CurrencyCode = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: false),
                IsComplimentary = table.Column<bool>(type: "boolean", nullable: false),
                Reference = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                SenderNumber = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                Note = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                PlanCode = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                WithCloudSync = table.Column<bool>(type: "boolean", nullable: false),
                CustomerName = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                CustomerPhone = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                CustomerEmail = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                DeviceId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                FingerprintHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                ClaimSecretHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                SubmittedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                ReviewedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                ReviewedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                RejectionReason = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
            },
            constraints: table =>
            {
                // Id is the only key column, so it must be unique and non-null.
                table.PrimaryKey("PK_desktop_license_payments", x => x.Id);
                // Restrict makes deleting a desktop_licenses row fail while any payment still
                // references it; rows with a null LicenseId are not checked.
                table.ForeignKey(
                    name: "FK_desktop_license_payments_desktop_licenses_LicenseId",
                    column: x => x.LicenseId,
                    principalTable: "desktop_licenses",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Indexes the foreign key column so lookups of payments by license, and the Restrict check
        // on license deletion, avoid a full table scan.
        migrationBuilder.CreateIndex(
            name: "IX_desktop_license_payments_LicenseId",
            table: "desktop_license_payments",
            column: "LicenseId");

        // Uniqueness applies only to rows that pass the filter: Reference present, Status other
        // than 2, and IsComplimentary false. Two such rows with the same Reference are rejected,
        // while a duplicate in a row with Status 2 or a complimentary row is allowed.
        migrationBuilder.CreateIndex(
            name: "IX_desktop_license_payments_Reference",
            table: "desktop_license_payments",
            column: "Reference",
            unique: true,
            filter: "\"Reference\" IS NOT NULL AND \"Status\" <> 2 AND \"IsComplimentary\" = false");

        // The column order serves queries that filter on Status and then sort or range on
        // SubmittedAtUtc; it does not help queries on SubmittedAtUtc alone.
        migrationBuilder.CreateIndex(
            name: "IX_desktop_license_payments_Status_SubmittedAtUtc",
            table: "desktop_license_payments",
            columns: new[] { "Status", "SubmittedAtUtc" });
    }
protected override void Down(MigrationBuilder migrationBuilder){
#pragma warning disable CA1814
// Dropping the table also removes its indexes and foreign key. Dropping the plan columns deletes
// any values stored in them, so rolling back loses that data.
migrationBuilder.DropTable(name:"desktop_license_payments");migrationBuilder.DropColumn(name:"DesktopDevices",table:"plans");migrationBuilder.DropColumn(name:"PriceDesktopCloudYearly",table:"plans");migrationBuilder.DropColumn(name:"PriceDesktopLifetime",table:"plans");migrationBuilder.DropColumn(name:"PriceDesktopLifetimeList",table:"plans");}
#pragma warning restore CA1814
}
