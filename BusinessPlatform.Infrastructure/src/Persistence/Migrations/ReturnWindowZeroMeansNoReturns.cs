/*
 * An Entity Framework Core migration that runs one raw SQL update on PostgreSQL when applied,
 * moving existing settings rows off the value that now has a new meaning.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// feature.maxReturnDays değeri '0' olan kayıtları '3650'ye çeker;
    /// 0 artık "iade yok" anlamına gelir.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261007041040_ReturnWindowZeroMeansNoReturns")]
    public partial class ReturnWindowZeroMeansNoReturns : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The match is on text, so only values stored exactly as '0' change; '00' or ' 0'
            // stay. The quotes keep PostgreSQL from lower-casing the column names.
            migrationBuilder.Sql(
                @"UPDATE business_settings SET ""Value"" = '3650' WHERE ""Key"" = 'feature.maxReturnDays' AND ""Value"" = '0';");
        }

        /// <summary>
        /// Rolling back makes no changes to the settings rows.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
