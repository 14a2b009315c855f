/*
 * Extends the sales_invoices table with three optional delivery-related columns and a partial
 * index over two of its columns, and reverses both. Down drops the index first, then the columns,
 * in the opposite order to how Up created them.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261005083521_SalesDeliveryStage")]
    public partial class SalesDeliveryStage : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All three new columns are nullable and have no default, so existing invoice rows
            // receive NULL and the migration needs no backfill.
            migrationBuilder.AddColumn<string>(
                name: "DeferredPosting",
                table: "sales_invoices",
                type: "text",
                maxLength: 256,
                nullable: true);

            migrationBuilder.AddColumn<DateOnly>(
                name: "DeliveredOn",
                table: "sales_invoices",
                type: "date",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "DeliveryStage",
                table: "sales_invoices",
                type: "integer",
                nullable: true);

            // The filter makes this a PostgreSQL partial index: only rows whose DeliveryStage is
            // 1, 2 or 3 are indexed, so rows with NULL or any other stage add no index entries.
            migrationBuilder.CreateIndex(
                name: "ix_sales_invoices_out_for_delivery",
                table: "sales_invoices",
                columns: new[] { "BusinessId", "DeliveryStage" },
                filter: "\"DeliveryStage\" IN (1,2,3)");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index covers DeliveryStage, so it is removed before that column.
            migrationBuilder.DropIndex(
                name: "ix_sales_invoices_out_for_delivery",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "DeferredPosting",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "DeliveredOn",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "DeliveryStage",
                table: "sales_invoices");
        }
    }
}
