using System;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Serial-Rückgabe relational stampeln. Diese Spalte an den
    /// Serials referenziert den Return, über den die Serial zurück ins Lager
    /// eingebucht wurde.
    /// Bestehende Serials bekommen keinen Stempel.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261101192820_SerialReturnStamp")]
    public partial class SerialReturnStamp : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so existing serial rows get NULL and stay unlinked without
            // a backfill. This migration adds no foreign key or index, so the database itself does
            // not check that the value matches a return.
            migrationBuilder.AddColumn<Guid>(
                name: "SalesReturnId",
                table: "product_serials",
                type: "uuid",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored link. Re-applying Up afterwards leaves all
            // serials unlinked again.
            migrationBuilder.DropColumn(
                name: "SalesReturnId",
                table: "product_serials");
        }
    }
}
