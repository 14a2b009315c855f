/*
 * Entity Framework Core migration that adds two nullable columns to the Infrastructure_Device
 * table on upgrade and removes them on rollback. Down drops exactly the columns Up adds, so a
 * rollback also discards any values stored in them.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
[DbContext(typeof(AppDbContext))]
[Migration("20261124043040_SyncDeviceStatus")]
public partial class SyncDeviceStatus : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing rows need no default value; PostgreSQL's timestamp with time zone
        // stores the instant normalized to UTC.
        migrationBuilder.AddColumn<DateTimeOffset>(
            name: "LastSeenAt",
            table: "Infrastructure_Device",
            type: "timestamp with time zone",
            nullable: true);

        // maxLength matches the varchar(120) type, and PostgreSQL rejects longer strings on write.
        migrationBuilder.AddColumn<string>(
            name: "NetworkName",
            table: "Infrastructure_Device",
            type: "character varying(120)",
            maxLength: 120,
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the column deletes its stored values, and running Up again does not bring them
        // back.
        migrationBuilder.DropColumn(
            name: "LastSeenAt",
            table: "Infrastructure_Device");

        migrationBuilder.DropColumn(
            name: "NetworkName",
            table: "Infrastructure_Device");
    }
}
