/*
 * Adds a required boolean OfferCashback column to the agent_transactions table when applied, and
 * removes it again when rolled back.
 */
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261120191101_AgentOfferCashback")]
    /// <inheritdoc />
    public partial class AgentOfferCashback : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {

            // The false default fills the column for rows that already exist, since PostgreSQL
            // cannot add a NOT NULL column to a non-empty table without one.
            migrationBuilder.AddColumn<bool>(
                name: "OfferCashback",
                table: "agent_transactions",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {

            // Rolling back discards any stored OfferCashback values. Applying Up again resets
            // every row to false.
            migrationBuilder.DropColumn(
                name: "OfferCashback",
                table: "agent_transactions");
        }
    }
}
