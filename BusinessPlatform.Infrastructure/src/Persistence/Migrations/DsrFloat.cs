/*
 * Schema migration that adds one nullable uuid column to cash_counts and two required
 * numeric(18,4) columns to agent_transactions; Down drops the same three columns and discards any
 * values stored in them.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261117183442_DsrFloat")]
    public partial class DsrFloat : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so rows already in cash_counts get NULL and need no
            // backfill.
            migrationBuilder.AddColumn<Guid>(
                name: "AdjustmentAgentTxnId",
                table: "cash_counts",
                type: "uuid",
                nullable: true);

            // The column is NOT NULL, so the 0 default is what lets existing agent_transactions
            // rows accept it; precision 18 with scale 4 leaves 14 integer digits, e.g.
            // 12345678901234.5678.
            migrationBuilder.AddColumn<decimal>(
                name: "DsrCharge",
                table: "agent_transactions",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0.0m);

            migrationBuilder.AddColumn<decimal>(
                name: "DsrDue",
                table: "agent_transactions",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0.0m);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Up does not restore dropped data: running it again brings the columns back as NULL
            // or 0.
            migrationBuilder.DropColumn(
                name: "AdjustmentAgentTxnId",
                table: "cash_counts");

            migrationBuilder.DropColumn(
                name: "DsrCharge",
                table: "agent_transactions");

            migrationBuilder.DropColumn(
                name: "DsrDue",
                table: "agent_transactions");
        }
    }
}
