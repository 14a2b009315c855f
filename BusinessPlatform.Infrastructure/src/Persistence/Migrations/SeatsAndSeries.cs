/*
 * Adds two nullable columns to the bookings table, a seat-numbers string of up to 200 characters
 * and a series identifier, along with a partial index over business and series. Down undoes all
 * three steps.
 */
namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using BusinessPlatform.Infrastructure.Persistence;

[DbContext(typeof(AppDbContext))]
[Migration("20261116071626_SeatsAndSeries")]
public partial class SeatsAndSeries : Migration {
  protected override void Up(MigrationBuilder migrationBuilder) {
    migrationBuilder.AddColumn<string>(
        name: "SeatNos",
        table: "bookings",
        type: "character varying(200)",
        maxLength: 200,
        nullable: true);

    migrationBuilder.AddColumn<Guid>(
        name: "SeriesId",
        table: "bookings",
        type: "uuid",
        nullable: true);

    // The filter keeps only rows with a series in the index, so existing bookings, which start
    // with null SeriesId, add no entries.
    migrationBuilder.CreateIndex(
        name: "IX_bookings_BusinessId_SeriesId",
        table: "bookings",
        columns: ["BusinessId", "SeriesId"],
        filter: "\"SeriesId\" IS NOT NULL");
  }
  protected override void Down(MigrationBuilder migrationBuilder) {
    // The index goes first because it is built on SeriesId.
    migrationBuilder.DropIndex(name: "IX_bookings_BusinessId_SeriesId", table: "bookings");
    migrationBuilder.DropColumn(name: "SeatNos", table: "bookings");
    migrationBuilder.DropColumn(name: "SeriesId", table: "bookings");
  }
}
