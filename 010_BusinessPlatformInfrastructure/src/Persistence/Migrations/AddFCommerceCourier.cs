using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    public partial class AddFCommerceCourier : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback drops consignments before batches, so any reference from consignments to
            // the batch table is gone before that table is removed.
            migrationBuilder.DropTable(
                name: "courier_consignments");

            // Dropping this table deletes all import batch rows.
            migrationBuilder.DropTable(
                name: "courier_import_batches");
        }
    }
}
