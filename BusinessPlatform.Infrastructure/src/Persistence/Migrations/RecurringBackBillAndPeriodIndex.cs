using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
[DbContext(typeof(AppDbContext))]
[Migration("20261115190730_RecurringBackBillAndPeriodIndex")]
public partial class RecurringBackBillAndPeriodIndex : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // RecurringInvoice.BackBillUntil — optional date until which the
        // elapsed-period back-bill runs.
        migrationBuilder.AddColumn<DateOnly>(
            name: "BackBillUntil",
            table: "recurring_invoices",
            type: "date",
            nullable: true);

        // Partial index on (BusinessId, RecurringInvoiceId, Date) for invoices
        // raised from a recurring template, leaving out rows with status 9.
        // PostgreSQL refuses to create a unique index over pre-existing
        // duplicates, so the index is created unique only on clean data and
        // falls back to a non-unique index otherwise.
        migrationBuilder.Sql(
            """
            DO $$
            BEGIN
                IF EXISTS (
                    SELECT 1 FROM sales_invoices
                    WHERE "RecurringInvoiceId" IS NOT NULL AND "Status" <> 9
                    GROUP BY "BusinessId", "RecurringInvoiceId", "Date"
                    HAVING COUNT(*) > 1) THEN
                    CREATE INDEX "IX_sales_invoices_BusinessId_RecurringInvoiceId_Date"
                        ON sales_invoices ("BusinessId", "RecurringInvoiceId", "Date")
                        WHERE "RecurringInvoiceId" IS NOT NULL AND "Status" <> 9;
                ELSE
                    CREATE UNIQUE INDEX "IX_sales_invoices_BusinessId_RecurringInvoiceId_Date"
                        ON sales_invoices ("BusinessId", "RecurringInvoiceId", "Date")
                        WHERE "RecurringInvoiceId" IS NOT NULL AND "Status" <> 9;
                END IF;
            END $$;
            """);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // DROP INDEX IF EXISTS covers both outcomes of Up, since the unique and non-unique
        // variants share one name; IF EXISTS also lets Down run when the index was never created
        // or was already dropped.
        migrationBuilder.Sql(
            """DROP INDEX IF EXISTS "IX_sales_invoices_BusinessId_RecurringInvoiceId_Date";""");

        // The column is dropped after the index so the rollback undoes Up in reverse order. Any
        // BackBillUntil values stored since Up ran are lost, and rerunning Up brings the column
        // back as null on every row.
        migrationBuilder.DropColumn(
            name: "BackBillUntil",
            table: "recurring_invoices");
    }
}
