/*
 * Adds a required decimal Due column, an optional uuid PartyId column and a partial index on
 * business, party and date to agent_transactions. Down removes them again in reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261112091647_AgentCustomerDue")]
    public partial class AgentCustomerDue : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable with default 0, so rows that already exist get a value when the column
            // is added. numeric(18,4) keeps four decimal places, e.g. 12.3456.
            migrationBuilder.AddColumn<decimal>(
                name: "Due",
                table: "agent_transactions",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Nullable, so rows created before this migration need no party.
            migrationBuilder.AddColumn<Guid>(
                name: "PartyId",
                table: "agent_transactions",
                type: "uuid",
                nullable: true);

            // The filter leaves rows with a null PartyId out of the index.
            migrationBuilder.CreateIndex(
                name: "IX_agent_transactions_BusinessId_PartyId_Date",
                table: "agent_transactions",
                columns: new[] { "BusinessId", "PartyId", "Date" },
                filter: "\"PartyId\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index goes first because it covers PartyId, which is dropped below.
            migrationBuilder.DropIndex(
                name: "IX_agent_transactions_BusinessId_PartyId_Date",
                table: "agent_transactions");

            migrationBuilder.DropColumn(
                name: "Due",
                table: "agent_transactions");

            migrationBuilder.DropColumn(
                name: "PartyId",
                table: "agent_transactions");
        }
    }
}
