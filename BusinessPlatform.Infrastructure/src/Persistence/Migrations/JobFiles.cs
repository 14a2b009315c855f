/*
 * Adds job tracking to a PostgreSQL schema through an Entity Framework Core migration. Up adds
 * nullable JobId columns to sales invoices and payments, creates a service_jobs table and a
 * job_disbursements table, and then indexes all of them. Every new table and index is scoped by
 * BusinessId, so uniqueness and lookups hold within one business rather than across all
 * businesses. Down drops the two tables first, then the two JobId indexes, then the added columns.
 * No foreign-key constraint is declared here, so the database itself does not check JobId, PartyId
 * or BilledInvoiceId values.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class JobFiles : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing invoices stay valid with no job attached; only invoices tied
            // to a job carry a value.
            migrationBuilder.AddColumn<Guid>(
                name: "JobId",
                table: "sales_invoices",
                type: "uuid",
                nullable: true);

            // Non-null with a default of 0, so every existing invoice row gets 0 when the column
            // is added. numeric(18,4) keeps 4 decimal places and up to 14 digits before the point,
            // so PostgreSQL stores 12.34567 as 12.3457.
            migrationBuilder.AddColumn<decimal>(
                name: "ReimbursableTotal",
                table: "sales_invoices",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Nullable for the same reason as the invoice JobId: payments made before this
            // migration, or with no job, keep a null value.
            migrationBuilder.AddColumn<Guid>(
                name: "JobId",
                table: "payments",
                type: "uuid",
                nullable: true);

            // The Status column is an integer here but a smallint in service_jobs, so the two
            // status sets are stored at different widths. The xmin column is marked as a row
            // version: with the Npgsql provider it maps PostgreSQL's system xmin value, which
            // Entity Framework uses as an optimistic concurrency token, so a stale update affects
            // zero rows and raises a concurrency error.
            migrationBuilder.CreateTable(
                name: "job_disbursements",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    JobId = table.Column<Guid>(type: "uuid", nullable: false),
                    PartyId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    Head = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    FinancialAccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    VoucherNo = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                    Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    BilledInvoiceId = table.Column<Guid>(type: "uuid", nullable: true),
                    ClientRef = table.Column<Guid>(type: "uuid", nullable: true),
                    CancelNote = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    CancelledByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    CancelledAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the only key, and it is not generated by the database because no
                    // default is declared, so the application must supply it.
                    table.PrimaryKey("PK_job_disbursements", x => x.Id);
                });

            // The optional text fields have fixed maximum lengths, for example 80 characters for
            // LcNo and 500 for ContainerNos. Longer values are rejected by PostgreSQL rather than
            // truncated.
            migrationBuilder.CreateTable(
                name: "service_jobs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    Title = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    PartyId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    OpenedOn = table.Column<DateOnly>(type: "date", nullable: false),
                    LcNo = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                    BlNo = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                    BillOfEntryNo = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                    ContainerNos = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Port = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    GoodsDescription = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    AssessableValue = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    Notes = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    ClientRef = table.Column<Guid>(type: "uuid", nullable: true),
                    ClosedOn = table.Column<DateOnly>(type: "date", nullable: true),
                    CancelNote = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Status = table.Column<short>(type: "smallint", nullable: false),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // Keyed by Id alone. Number is unique only within a business, through the
                    // index further down.
                    table.PrimaryKey("PK_service_jobs", x => x.Id);
                });

            // A partial index that covers only rows where JobId is set. Invoices with no job add
            // nothing to it, and queries that filter by business and job can use it.
            migrationBuilder.CreateIndex(
                name: "IX_sales_invoices_BusinessId_JobId",
                table: "sales_invoices",
                columns: new[] { "BusinessId", "JobId" },
                filter: "\"JobId\" IS NOT NULL");

            // Same partial scheme as the invoice index, covering only payments that are linked to
            // a job.
            migrationBuilder.CreateIndex(
                name: "IX_payments_BusinessId_JobId",
                table: "payments",
                columns: new[] { "BusinessId", "JobId" },
                filter: "\"JobId\" IS NOT NULL");

            // Covers only disbursements that have been billed, so rows with a null BilledInvoiceId
            // stay out of it.
            migrationBuilder.CreateIndex(
                name: "IX_job_disbursements_BusinessId_BilledInvoiceId",
                table: "job_disbursements",
                columns: new[] { "BusinessId", "BilledInvoiceId" },
                filter: "\"BilledInvoiceId\" IS NOT NULL");

            // Unique only among non-null ClientRef values within one business. Two disbursements
            // in the same business with the same ClientRef make the second insert fail. The same
            // ClientRef in different businesses, or any number of null values, is allowed.
            migrationBuilder.CreateIndex(
                name: "IX_job_disbursements_BusinessId_ClientRef",
                table: "job_disbursements",
                columns: new[] { "BusinessId", "ClientRef" },
                unique: true,
                filter: "\"ClientRef\" IS NOT NULL");

            // Column order matters: the index serves lookups by business and job, optionally
            // narrowed by Status, but not lookups by Status alone.
            migrationBuilder.CreateIndex(
                name: "IX_job_disbursements_BusinessId_JobId_Status",
                table: "job_disbursements",
                columns: new[] { "BusinessId", "JobId", "Status" });

            // Unique per business: two businesses may both have disbursement number 1, but one
            // business cannot repeat a number.
            migrationBuilder.CreateIndex(
                name: "IX_job_disbursements_BusinessId_Number",
                table: "job_disbursements",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            // Supports per-party queries within a business ordered or ranged by Date. Rows sharing
            // all three values are allowed because the index is not unique.
            migrationBuilder.CreateIndex(
                name: "IX_job_disbursements_BusinessId_PartyId_Date",
                table: "job_disbursements",
                columns: new[] { "BusinessId", "PartyId", "Date" });

            // Same rule as the disbursement ClientRef index: unique among non-null values per
            // business, with null values unrestricted.
            migrationBuilder.CreateIndex(
                name: "IX_service_jobs_BusinessId_ClientRef",
                table: "service_jobs",
                columns: new[] { "BusinessId", "ClientRef" },
                unique: true,
                filter: "\"ClientRef\" IS NOT NULL");

            // Job numbers repeat freely across businesses but must be distinct within one.
            migrationBuilder.CreateIndex(
                name: "IX_service_jobs_BusinessId_Number",
                table: "service_jobs",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            // Serves per-party job lists within a business, ordered or ranged by OpenedOn.
            migrationBuilder.CreateIndex(
                name: "IX_service_jobs_BusinessId_PartyId_OpenedOn",
                table: "service_jobs",
                columns: new[] { "BusinessId", "PartyId", "OpenedOn" });

            // Serves filtering jobs by status within a business, for example listing only jobs in
            // one status.
            migrationBuilder.CreateIndex(
                name: "IX_service_jobs_BusinessId_Status",
                table: "service_jobs",
                columns: new[] { "BusinessId", "Status" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping each table removes its own indexes with it, so only the indexes on the
            // existing tables are dropped explicitly below.
            migrationBuilder.DropTable(
                name: "job_disbursements");

            migrationBuilder.DropTable(
                name: "service_jobs");

            // Each index is dropped before the JobId column it covers.
            migrationBuilder.DropIndex(
                name: "IX_sales_invoices_BusinessId_JobId",
                table: "sales_invoices");

            migrationBuilder.DropIndex(
                name: "IX_payments_BusinessId_JobId",
                table: "payments");

            // Any job links stored on invoices are lost when this column is dropped.
            migrationBuilder.DropColumn(
                name: "JobId",
                table: "sales_invoices");

            // Any reimbursable totals stored on invoices are lost when this column is dropped.
            migrationBuilder.DropColumn(
                name: "ReimbursableTotal",
                table: "sales_invoices");

            // Any job links stored on payments are lost when this column is dropped.
            migrationBuilder.DropColumn(
                name: "JobId",
                table: "payments");
        }
    }
}
