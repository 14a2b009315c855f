using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    public partial class ProductionByProducts : Migration
    {
        /// <summary>
        /// Rolls back this migration by dropping the batch outputs table, which permanently deletes
        /// every stored by-product row.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Only this table is removed here, so anything else the migration created stays in
            // place after rollback.
            migrationBuilder.DropTable(
                name: "production_batch_outputs");
        }
    }
}
