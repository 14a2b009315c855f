/*
 * Extends the schema for appointment-based services: three commission and provider columns on
 * sales_invoice_lines and four new tables, appointments with their appointment_lines,
 * service_providers and service_consumables. Up adds the invoice-line columns, then creates each
 * table before anything that references it, then builds the indexes once every table exists. Down
 * reverses this, dropping child tables ahead of their parents and removing the added columns last.
 * Each new table carries a BusinessId, and almost every index leads with it, so rows and
 * uniqueness rules are scoped to one business.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20261108093000_AddServicesModule")]
public partial class AddServicesModule : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Non-nullable with a default of 0, so invoice lines that already exist get 0 rather than
        // failing the NOT NULL rule when the column is added. numeric(18,4) keeps 4 decimal places
        // and up to 14 integer digits.
        migrationBuilder.AddColumn<decimal>(
            name: "CommissionAmount",
            table: "sales_invoice_lines",
            type: "numeric(18,4)",
            precision: 18,
            scale: 4,
            nullable: false,
            defaultValue: 0m);

        // Nullable and without a default, so existing invoice lines read NULL here, while
        // CommissionAmount on the same rows reads 0.
        migrationBuilder.AddColumn<decimal>(
            name: "CommissionPercent",
            table: "sales_invoice_lines",
            type: "numeric(18,4)",
            precision: 18,
            scale: 4,
            nullable: true);

        // Plain nullable uuid; lines with no provider, including every line that existed before
        // this migration, hold NULL.
        migrationBuilder.AddColumn<Guid>(
            name: "ServiceProviderId",
            table: "sales_invoice_lines",
            type: "uuid",
            nullable: true);

        // Created before appointment_lines because that table's foreign key names appointments as
        // its principal and needs it to exist first.
        migrationBuilder.CreateTable(
            name: "appointments",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                PartyId = table.Column<Guid>(type: "uuid", nullable: false),
                ProviderId = table.Column<Guid>(type: "uuid", nullable: true),
                ScheduledStartUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                ScheduledEndUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                Status = table.Column<int>(type: "integer", nullable: false),
                Notes = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                SalesInvoiceId = table.Column<Guid>(type: "uuid", nullable: true),
                ClientRef = table.Column<Guid>(type: "uuid", nullable: true),
                CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
            },
            constraints: table =>
            {
                // Id is the only key; Number is made unique per business by a separate index
                // further down.
                table.PrimaryKey("PK_appointments", x => x.Id);
            });

        // Each row links a service product to a component product, with an optional variant, and a
        // quantity. numeric(18,6) allows six decimal places, so for example 0.125 is stored
        // exactly.
        migrationBuilder.CreateTable(
            name: "service_consumables",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                ServiceProductId = table.Column<Guid>(type: "uuid", nullable: false),
                ComponentProductId = table.Column<Guid>(type: "uuid", nullable: false),
                ComponentVariantId = table.Column<Guid>(type: "uuid", nullable: true),
                Qty = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
            },
            constraints: table =>
            {
                // Only ServiceProductId gets a foreign key here; ComponentProductId and
                // ComponentVariantId are plain uuid columns.
                table.PrimaryKey("PK_service_consumables", x => x.Id);
                // Restrict makes PostgreSQL reject deleting a products row while any
                // service_consumables row still points at it as its ServiceProductId.
                table.ForeignKey(
                    name: "FK_service_consumables_products_ServiceProductId",
                    column: x => x.ServiceProductId,
                    principalTable: "products",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Providers use soft deletion through IsDeleted and DeletedAtUtc, and that flag is what
        // the filtered unique index on Code depends on.
        migrationBuilder.CreateTable(
            name: "service_providers",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Code = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                EmployeeId = table.Column<Guid>(type: "uuid", nullable: true),
                Designation = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                Phone = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                PhotoUrl = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                DefaultCommissionPercent = table.Column<decimal>(type: "numeric(7,4)", precision: 7, scale: 4, nullable: false),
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
                // DefaultCommissionPercent above is numeric(7,4), allowing up to 3 integer digits:
                // 12.5 or 100 fit, but 1000 would exceed the precision and be rejected.
                table.PrimaryKey("PK_service_providers", x => x.Id);
            });

        // Lines hold a quantity and a rate per product and may name their own ProviderId,
        // separately from the appointment's ProviderId.
        migrationBuilder.CreateTable(
            name: "appointment_lines",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                AppointmentId = table.Column<Guid>(type: "uuid", nullable: false),
                ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                ProviderId = table.Column<Guid>(type: "uuid", nullable: true),
                Qty = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                Rate = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
            },
            constraints: table =>
            {
                // Every line must belong to an appointment, since AppointmentId is non-nullable
                // and bound by the foreign key below.
                table.PrimaryKey("PK_appointment_lines", x => x.Id);
                // Cascade means deleting an appointment also deletes all its lines in the same
                // statement.
                table.ForeignKey(
                    name: "FK_appointment_lines_appointments_AppointmentId",
                    column: x => x.AppointmentId,
                    principalTable: "appointments",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Index on the foreign key column alone, which serves joins from appointments and the
        // cascade delete.
        migrationBuilder.CreateIndex(
            name: "IX_appointment_lines_AppointmentId",
            table: "appointment_lines",
            column: "AppointmentId");

        // Leading with BusinessId lets a lookup filtered by business and appointment seek directly
        // to that appointment's lines.
        migrationBuilder.CreateIndex(
            name: "IX_appointment_lines_BusinessId_AppointmentId",
            table: "appointment_lines",
            columns: new[] { "BusinessId", "AppointmentId" });

        // Unique per business, not globally: two businesses can both have an appointment numbered
        // the same, but one business cannot repeat a number.
        migrationBuilder.CreateIndex(
            name: "IX_appointments_BusinessId_Number",
            table: "appointments",
            columns: new[] { "BusinessId", "Number" },
            unique: true);

        // Column order lets a query for one business and provider seek straight to a
        // ScheduledStartUtc range; appointments with a NULL ProviderId are still indexed.
        migrationBuilder.CreateIndex(
            name: "IX_appointments_BusinessId_ProviderId_ScheduledStartUtc",
            table: "appointments",
            columns: new[] { "BusinessId", "ProviderId", "ScheduledStartUtc" });

        // Same time-range access as the previous index without narrowing to a provider.
        migrationBuilder.CreateIndex(
            name: "IX_appointments_BusinessId_ScheduledStartUtc",
            table: "appointments",
            columns: new[] { "BusinessId", "ScheduledStartUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_appointments_BusinessId_Status",
            table: "appointments",
            columns: new[] { "BusinessId", "Status" });

        // Composite index for per-business lookups of a service's consumables.
        migrationBuilder.CreateIndex(
            name: "IX_service_consumables_BusinessId_ServiceProductId",
            table: "service_consumables",
            columns: new[] { "BusinessId", "ServiceProductId" });

        // Single-column index on the foreign key, used when PostgreSQL enforces Restrict on
        // product deletes.
        migrationBuilder.CreateIndex(
            name: "IX_service_consumables_ServiceProductId",
            table: "service_consumables",
            column: "ServiceProductId");

        // The filter applies uniqueness only to rows not soft-deleted. Once a provider is marked
        // deleted its Code can be reused, and several deleted rows may share a code.
        migrationBuilder.CreateIndex(
            name: "IX_service_providers_BusinessId_Code",
            table: "service_providers",
            columns: new[] { "BusinessId", "Code" },
            unique: true,
            filter: "\"IsDeleted\" = false");

        migrationBuilder.CreateIndex(
            name: "IX_service_providers_BusinessId_IsActive",
            table: "service_providers",
            columns: new[] { "BusinessId", "IsActive" });

        // The partial filter leaves out providers with no EmployeeId, so only linked rows take up
        // index space.
        migrationBuilder.CreateIndex(
            name: "IX_service_providers_EmployeeId",
            table: "service_providers",
            column: "EmployeeId",
            filter: "\"EmployeeId\" IS NOT NULL");
    }

    /// <summary>
    /// Undoes Up; every row in the four tables and the three added columns is lost.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropped before appointments because its foreign key depends on that table; dropping it
        // first removes that dependency.
        migrationBuilder.DropTable("appointment_lines");
        // Dropping this table also removes its Restrict foreign key to products.
        migrationBuilder.DropTable("service_consumables");
        migrationBuilder.DropTable("service_providers");
        // Dropped last of the four tables, once nothing references it.
        migrationBuilder.DropTable("appointments");

        // Column drops come after the tables and remove any commission values stored on invoice
        // lines.
        migrationBuilder.DropColumn(
            name: "CommissionAmount",
            table: "sales_invoice_lines");

        migrationBuilder.DropColumn(
            name: "CommissionPercent",
            table: "sales_invoice_lines");

        // Rows that named a provider lose that link for good; reapplying Up brings the column back
        // as NULL.
        migrationBuilder.DropColumn(
            name: "ServiceProviderId",
            table: "sales_invoice_lines");
    }
}
