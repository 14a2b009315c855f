/*
 * Adds a nullable uuid column, FCommerceConsignmentId, to the OrderConsignments table and indexes
 * it; Down undoes both steps in reverse order, so reverting returns the table to its prior shape.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260925135526_AddFCommerceConsignmentKey")]
    public partial class AddFCommerceConsignmentKey : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows get null and need no default value.
            migrationBuilder.AddColumn<Guid>(
                name: "FCommerceConsignmentId",
                table: "OrderConsignments",
                type: "uuid",
                nullable: true);

            // No unique flag is given, so several consignments may share the same value.
            migrationBuilder.CreateIndex(
                name: "IX_OrderConsignments_FCommerceConsignmentId",
                table: "OrderConsignments",
                column: "FCommerceConsignmentId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index depends on the column, so it is dropped before the column.
            migrationBuilder.DropIndex(
                name: "IX_OrderConsignments_FCommerceConsignmentId",
                table: "OrderConsignments");

            migrationBuilder.DropColumn(
                name: "FCommerceConsignmentId",
                table: "OrderConsignments");
        }
    }
}
