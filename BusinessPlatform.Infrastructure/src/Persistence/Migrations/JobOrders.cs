/*
 * Adds and removes columns for job-order data on a PostgreSQL schema, following the Entity
 * Framework Core migration pattern. Up adds one column to service_providers, three to
 * instant_sms_rules, sixteen to appointments and one to appointment_lines, then builds two indexes
 * on appointments. Columns come before indexes because an index can only be created over columns
 * that already exist. Down undoes the same steps in reverse: it drops both indexes first and then
 * every added column.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261115192239_JobOrders")]
public partial class JobOrders : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing providers get NULL rather than a fee. numeric(18,2) keeps two
        // decimal places and at most sixteen digits before the point, so the largest value it can
        // hold is 9999999999999999.99.
        migrationBuilder.AddColumn<decimal>(
            name: "DefaultFee",
            table: "service_providers",
            type: "numeric(18,2)",
            precision: 18,
            scale: 2,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "OrderReadyBody",
            table: "instant_sms_rules",
            type: "character varying(480)",
            maxLength: 480,
            nullable: true);

        // A non-nullable column added to a table that already has rows needs a default. Every
        // existing rule is filled with false.
        migrationBuilder.AddColumn<bool>(
            name: "OrderReadyEnabled",
            table: "instant_sms_rules",
            type: "boolean",
            nullable: false,
            defaultValue: false);

        // Nullable, so rows that already exist get NULL here.
        migrationBuilder.AddColumn<DateTimeOffset>(
            name: "OrderReadySinceUtc",
            table: "instant_sms_rules",
            type: "timestamp with time zone",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Accessories",
            table: "appointments",
            type: "character varying(500)",
            maxLength: 500,
            nullable: true);

        // Non-nullable with a default of 0, so existing appointments read as having an advance of
        // 0.00 instead of failing the NOT NULL constraint.
        migrationBuilder.AddColumn<decimal>(
            name: "Advance",
            table: "appointments",
            type: "numeric(18,2)",
            precision: 18,
            scale: 2,
            nullable: false,
            defaultValue: 0m);

        migrationBuilder.AddColumn<Guid>(
            name: "AdvancePaymentId",
            table: "appointments",
            type: "uuid",
            nullable: true);

        // This column follows the same rule as Advance: it is NOT NULL, existing rows start at
        // 0.00, and it has the same 18,2 precision.
        migrationBuilder.AddColumn<decimal>(
            name: "AdvanceSettled",
            table: "appointments",
            type: "numeric(18,2)",
            precision: 18,
            scale: 2,
            nullable: false,
            defaultValue: 0m);

        migrationBuilder.AddColumn<Guid>(
            name: "AdvanceSettledPaymentId",
            table: "appointments",
            type: "uuid",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "AdvanceSettledWaiverId",
            table: "appointments",
            type: "uuid",
            nullable: true);

        // A date column with no time part. Existing rows are NULL.
        migrationBuilder.AddColumn<DateOnly>(
            name: "DeliveryDate",
            table: "appointments",
            type: "date",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Device",
            table: "appointments",
            type: "character varying(200)",
            maxLength: 200,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "DeviceSerial",
            table: "appointments",
            type: "character varying(100)",
            maxLength: 100,
            nullable: true);

        // This column and the next are non-nullable booleans, so each existing appointment gets
        // false.
        migrationBuilder.AddColumn<bool>(
            name: "DiagnosticOnly",
            table: "appointments",
            type: "boolean",
            nullable: false,
            defaultValue: false);

        migrationBuilder.AddColumn<bool>(
            name: "FreeFollowUp",
            table: "appointments",
            type: "boolean",
            nullable: false,
            defaultValue: false);

        migrationBuilder.AddColumn<string>(
            name: "Prescription",
            table: "appointments",
            type: "character varying(2000)",
            maxLength: 2000,
            nullable: true);

        migrationBuilder.AddColumn<DateTimeOffset>(
            name: "ReadyAtUtc",
            table: "appointments",
            type: "timestamp with time zone",
            nullable: true);

        // Nullable, so existing appointments have no token. That also keeps them out of the
        // filtered unique index created below.
        migrationBuilder.AddColumn<int>(
            name: "Token",
            table: "appointments",
            type: "integer",
            nullable: true);

        migrationBuilder.AddColumn<DateOnly>(
            name: "TokenDay",
            table: "appointments",
            type: "date",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Note",
            table: "appointment_lines",
            type: "character varying(500)",
            maxLength: 500,
            nullable: true);

        // BusinessId is not added by this migration, so it must already exist on appointments. It
        // leads the index, so queries that filter by business and then by delivery date can use
        // the index. The index is not unique.
        migrationBuilder.CreateIndex(
            name: "IX_appointments_BusinessId_DeliveryDate",
            table: "appointments",
            columns: new[] { "BusinessId", "DeliveryDate" });

        // No two rows with a non-NULL Token may share the same business, token day and token. For
        // example, two appointments of one business on the same TokenDay cannot both hold Token 5,
        // but any number of rows with NULL Token are allowed. The filter uses PostgreSQL's quoted
        // identifier syntax. PostgreSQL treats NULLs as distinct in unique indexes, so rows whose
        // TokenDay is NULL never conflict with each other.
        migrationBuilder.CreateIndex(
            name: "IX_appointments_BusinessId_TokenDay_Token",
            table: "appointments",
            columns: new[] { "BusinessId", "TokenDay", "Token" },
            unique: true,
            filter: "\"Token\" IS NOT NULL");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Indexes are removed before the columns they cover, which mirrors Up in reverse.
        migrationBuilder.DropIndex(
            name: "IX_appointments_BusinessId_DeliveryDate",
            table: "appointments");

        migrationBuilder.DropIndex(
            name: "IX_appointments_BusinessId_TokenDay_Token",
            table: "appointments");

        // Each DropColumn permanently discards the data in that column, so rolling back loses
        // every value written there since Up ran.
        migrationBuilder.DropColumn(
            name: "DefaultFee",
            table: "service_providers");

        migrationBuilder.DropColumn(
            name: "OrderReadyBody",
            table: "instant_sms_rules");

        migrationBuilder.DropColumn(
            name: "OrderReadyEnabled",
            table: "instant_sms_rules");

        migrationBuilder.DropColumn(
            name: "OrderReadySinceUtc",
            table: "instant_sms_rules");

        migrationBuilder.DropColumn(
            name: "Accessories",
            table: "appointments");

        migrationBuilder.DropColumn(
            name: "Advance",
            table: "appointments");

        migrationBuilder.DropColumn(
            name: "AdvancePaymentId",
            table: "appointments");

        migrationBuilder.DropColumn(
            name: "AdvanceSettled",
            table: "appointments");

        migrationBuilder.DropColumn(
            name: "AdvanceSettledPaymentId",
            table: "appointments");

        migrationBuilder.DropColumn(
            name: "AdvanceSettledWaiverId",
            table: "appointments");

        migrationBuilder.DropColumn(
            name: "DeliveryDate",
            table: "appointments");

        migrationBuilder.DropColumn(
            name: "Device",
            table: "appointments");

        migrationBuilder.DropColumn(
            name: "DeviceSerial",
            table: "appointments");

        migrationBuilder.DropColumn(
            name: "DiagnosticOnly",
            table: "appointments");

        migrationBuilder.DropColumn(
            name: "FreeFollowUp",
            table: "appointments");

        migrationBuilder.DropColumn(
            name: "Prescription",
            table: "appointments");

        migrationBuilder.DropColumn(
            name: "ReadyAtUtc",
            table: "appointments");

        // Dropping Token and TokenDay is safe here only because the unique index on them was
        // already removed above.
        migrationBuilder.DropColumn(
            name: "Token",
            table: "appointments");

        migrationBuilder.DropColumn(
            name: "TokenDay",
            table: "appointments");

        // This is the last step: it removes the only column this migration added to
        // appointment_lines.
        migrationBuilder.DropColumn(
            name: "Note",
            table: "appointment_lines");
    }
}
