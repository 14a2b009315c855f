using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class JobFiles : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // job_disbursements goes before service_jobs because, if it holds a foreign key to
            // service_jobs, PostgreSQL refuses to drop the referenced table first.
            migrationBuilder.DropTable(
                name: "job_disbursements");

            migrationBuilder.DropTable(
                name: "service_jobs");

            // Each composite index is dropped before its JobId column is removed, so the column
            // drops never depend on the index.
            migrationBuilder.DropIndex(
                name: "IX_sales_invoices_BusinessId_JobId",
                table: "sales_invoices");

            migrationBuilder.DropIndex(
                name: "IX_payments_BusinessId_JobId",
                table: "payments");

            migrationBuilder.DropColumn(
                name: "JobId",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "ReimbursableTotal",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "JobId",
                table: "payments");
        }
    }
}
