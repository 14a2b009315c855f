/*
 * Adds, through raw PostgreSQL, a table of by-product serial records, each tied to a produce
 * operation, one of its operation items and a kinetic item, and removes it again on rollback. Up
 * and Down each run one SQL batch, and the IF NOT EXISTS and IF EXISTS guards let either run when
 * the table is already present or already gone.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using BusinessPlatform.Infrastructure.Persistence;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261116005906_ProductionByProducts")]
    public partial class ProductionByProducts : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // If a table with this name already exists, its columns are kept as they are and not
            // checked. Deleting an operation or operation item deletes its rows here, while
            // deleting a kinetic item fails as long as rows still reference it. The last index
            // speeds lookups by kinetic item and serial number together.
            migrationBuilder.Sql(@"CREATE TABLE IF NOT EXISTS ""ProductionByProducts"" (
                ""Id"" SERIAL PRIMARY KEY,
                ""ProduceOperationId"" integer NOT NULL,
                ""ProduceOperationItemId"" integer NOT NULL,
                ""KineticItemId"" integer NOT NULL,
                ""SerialNumber"" integer NOT NULL,
                ""SerialText"" text,
                ""ProductionDate"" timestamp with time zone NOT NULL,
                CONSTRAINT ""FK_ProductionByProducts_OperationItems_ProduceOperationItem"" 
                    FOREIGN KEY (""ProduceOperationItemId"") REFERENCES ""OperationItems"" (""Id"") ON DELETE CASCADE,
                CONSTRAINT ""FK_ProductionByProducts_Operations_ProduceOperationId"" 
                    FOREIGN KEY (""ProduceOperationId"") REFERENCES ""Operations"" (""Id"") ON DELETE CASCADE,
                CONSTRAINT ""FK_ProductionByProducts_KineticItems_KineticItemId"" 
                    FOREIGN KEY (""KineticItemId"") REFERENCES ""KineticItems"" (""Id"") ON DELETE RESTRICT
            );
            
            CREATE INDEX IF NOT EXISTS ""IX_ProductionByProducts_ProduceOperationId"" 
                ON ""ProductionByProducts"" (""ProduceOperationId"");
            
            CREATE INDEX IF NOT EXISTS ""IX_ProductionByProducts_KineticItemId"" 
                ON ""ProductionByProducts"" (""KineticItemId"");
            
            CREATE INDEX IF NOT EXISTS ""IX_ProductionByProducts_UQ_Serial"" 
                ON ""ProductionByProducts"" (""KineticItemId"", ""SerialNumber"");");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also drops its indexes and foreign keys, and any stored rows are
            // lost.
            migrationBuilder.Sql(@"DROP TABLE IF EXISTS ""ProductionByProducts"";");
        }
    }
}
