/*
 * Adds, as an Entity Framework Core migration bound to AppDbContext, the columns that record
 * cancellation and correction of business documents, and removes them again on rollback. Up gives
 * sales returns, sales invoices, purchases, purchase returns and payments a nullable cancellation
 * time and cancelling user id. Sales invoices, purchases and payments also get a correction time
 * and two ids linking a document to the one it replaces and the one replacing it. Down drops all
 * 19 columns in the same table order. The type strings are PostgreSQL names, timestamp with time
 * zone and uuid.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261013101358_DocumentCorrections")]
    public partial class DocumentCorrections : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column added in Up is nullable and has no default value, so rows already in
            // these tables get NULL and no backfill step is needed.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "CancelledAtUtc",
                table: "sales_returns",
                type: "timestamp with time zone",
                nullable: true);

            // The cancelling user is kept as a bare uuid; this migration declares no foreign key
            // or index on it.
            migrationBuilder.AddColumn<Guid>(
                name: "CancelledByUserId",
                table: "sales_returns",
                type: "uuid",
                nullable: true);

            // Sales invoices get the full set of five columns: cancellation time and user,
            // correction time, and both replacement links.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "CancelledAtUtc",
                table: "sales_invoices",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "CancelledByUserId",
                table: "sales_invoices",
                type: "uuid",
                nullable: true);

            // CorrectedAtUtc is added only to the three tables that also get replacement links:
            // sales_invoices, purchases and payments.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "CorrectedAtUtc",
                table: "sales_invoices",
                type: "timestamp with time zone",
                nullable: true);

            // ReplacedByInvoiceId and ReplacesInvoiceId point in opposite directions between an
            // invoice and its replacement; no constraint is declared, so whether the two sides
            // agree depends on the code that writes them.
            migrationBuilder.AddColumn<Guid>(
                name: "ReplacedByInvoiceId",
                table: "sales_invoices",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ReplacesInvoiceId",
                table: "sales_invoices",
                type: "uuid",
                nullable: true);

            // Purchases repeat the invoice pattern, with link columns named after purchases
            // instead of invoices.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "CancelledAtUtc",
                table: "purchases",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "CancelledByUserId",
                table: "purchases",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "CorrectedAtUtc",
                table: "purchases",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ReplacedByPurchaseId",
                table: "purchases",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ReplacesPurchaseId",
                table: "purchases",
                type: "uuid",
                nullable: true);

            // Purchase returns, like sales returns, get only the cancellation time and user, with
            // no correction or replacement columns.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "CancelledAtUtc",
                table: "purchase_returns",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "CancelledByUserId",
                table: "purchase_returns",
                type: "uuid",
                nullable: true);

            // Payments receive the same five-column pattern as invoices and purchases.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "CancelledAtUtc",
                table: "payments",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "CancelledByUserId",
                table: "payments",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "CorrectedAtUtc",
                table: "payments",
                type: "timestamp with time zone",
                nullable: true);

            // As with the other link pairs, these payment ids are plain uuid columns, with no
            // foreign key or index declared here.
            migrationBuilder.AddColumn<Guid>(
                name: "ReplacedByPaymentId",
                table: "payments",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ReplacesPaymentId",
                table: "payments",
                type: "uuid",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down has one DropColumn for each AddColumn in Up. Any cancellation or correction
            // data stored in these columns is lost on rollback.
            migrationBuilder.DropColumn(
                name: "CancelledAtUtc",
                table: "sales_returns");

            migrationBuilder.DropColumn(
                name: "CancelledByUserId",
                table: "sales_returns");

            migrationBuilder.DropColumn(
                name: "CancelledAtUtc",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "CancelledByUserId",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "CorrectedAtUtc",
                table: "sales_invoices");

            // Dropping the link columns discards the connection between original and replacement
            // invoices; running Up again brings the columns back empty.
            migrationBuilder.DropColumn(
                name: "ReplacedByInvoiceId",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "ReplacesInvoiceId",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "CancelledAtUtc",
                table: "purchases");

            migrationBuilder.DropColumn(
                name: "CancelledByUserId",
                table: "purchases");

            migrationBuilder.DropColumn(
                name: "CorrectedAtUtc",
                table: "purchases");

            migrationBuilder.DropColumn(
                name: "ReplacedByPurchaseId",
                table: "purchases");

            migrationBuilder.DropColumn(
                name: "ReplacesPurchaseId",
                table: "purchases");

            // Purchase returns lose only their two cancellation columns, matching what Up added to
            // them.
            migrationBuilder.DropColumn(
                name: "CancelledAtUtc",
                table: "purchase_returns");

            migrationBuilder.DropColumn(
                name: "CancelledByUserId",
                table: "purchase_returns");

            migrationBuilder.DropColumn(
                name: "CancelledAtUtc",
                table: "payments");

            migrationBuilder.DropColumn(
                name: "CancelledByUserId",
                table: "payments");

            migrationBuilder.DropColumn(
                name: "CorrectedAtUtc",
                table: "payments");

            migrationBuilder.DropColumn(
                name: "ReplacedByPaymentId",
                table: "payments");

            // This last drop matches the last column added in Up, so after Down the payments table
            // has none of its five added columns.
            migrationBuilder.DropColumn(
                name: "ReplacesPaymentId",
                table: "payments");
        }
    }
}
