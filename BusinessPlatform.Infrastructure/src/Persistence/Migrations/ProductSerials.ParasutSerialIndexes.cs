/*
 * Reshapes the ProductSerials and ParasutProductMaps tables when applied: three check constraints
 * and five indexes are dropped, then one ProductSerials index is recreated as a filtered index.
 * The drops come first, so the recreated index name is free when CreateIndex runs.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261101145415_ProductSerials")]
    public partial class ProductSerials : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // After Up, neither table enforces these check rules at the database level.
            migrationBuilder.DropCheckConstraint(
                name: "CK_ProductSerials_ConsumedBy",
                table: "ProductSerials");

            migrationBuilder.DropCheckConstraint(
                name: "CK_ProductSerials_Status",
                table: "ProductSerials");

            // This constraint is dropped from ParasutProductMaps despite its ProductSerials
            // prefix; the table argument decides where it is dropped.
            migrationBuilder.DropCheckConstraint(
                name: "CK_ProductSerials_DomainMarker",
                table: "ParasutProductMaps");

            migrationBuilder.DropIndex(
                name: "IX_ProductSerials_CompanyId_ProductId",
                table: "ProductSerials");

            migrationBuilder.DropIndex(
                name: "IX_ProductSerials_TenantId",
                table: "ProductSerials");

            migrationBuilder.DropIndex(
                name: "IX_ProductSerials_TenantId_CompanyId_ProductId_SerialNumber",
                table: "ProductSerials");

            migrationBuilder.DropIndex(
                name: "IX_ParasutProductMaps_TenantId",
                table: "ParasutProductMaps");

            migrationBuilder.DropIndex(
                name: "IX_ParasutProductMaps_TenantId_CompanyId_IntegrationAccount~",
                table: "ParasutProductMaps");

            // Reuses the name dropped above; the raw SQL filter admits only rows with IsDeleted
            // false and Status 0, so other rows are not covered by this index.
            migrationBuilder.CreateIndex(
                name: "IX_ProductSerials_CompanyId_ProductId",
                table: "ProductSerials",
                columns: new[] { "CompanyId", "ProductId" },
                filter: "\"IsDeleted\" = false AND \"Status\" = 0");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
