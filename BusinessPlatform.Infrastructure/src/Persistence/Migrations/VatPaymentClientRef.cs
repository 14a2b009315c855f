/*
 * EF Core migration for PostgreSQL: Up adds the column and then its filtered unique index, and
 * Down removes them in the reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Adds nullable client-origination key to <c>vat_payments</c> plus a partial unique index on
    /// (BusinessId, ClientRef) where ClientRef IS NOT NULL.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261005112747_VatPaymentClientRef")]
    public partial class VatPaymentClientRef : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no backfill and simply hold NULL.
            migrationBuilder.AddColumn<Guid>(
                name: "ClientRef",
                table: "vat_payments",
                type: "uuid",
                nullable: true);

            // The filter leaves NULL rows out of the index, so a business may have any number of
            // payments without a ClientRef, but two payments for the same business with the same
            // ClientRef are rejected.
            migrationBuilder.CreateIndex(
                name: "IX_vat_payments_BusinessId_ClientRef",
                table: "vat_payments",
                columns: new[] { "BusinessId", "ClientRef" },
                unique: true,
                filter: "\"ClientRef\" IS NOT NULL");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped before the column it covers.
            migrationBuilder.DropIndex(
                name: "IX_vat_payments_BusinessId_ClientRef",
                table: "vat_payments");

            migrationBuilder.DropColumn(
                name: "ClientRef",
                table: "vat_payments");
        }
    }
}
