/*
 * Applies an Entity Framework Core schema change as raw PostgreSQL: Up replaces the allowed-status
 * check on commission ledger items and adds recurring-schedule columns to estimates. Down changes
 * nothing, so rolling back leaves this schema in place.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BusinessPlatform.Infrastructure.Persistence;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260706182842_AddReturnSettlementAndRecurringLink")]
    public partial class AddReturnSettlementAndRecurringLink : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the constraint first lets the new seven-value check be added whether or not
            // an older one exists. Adding it fails if any existing row holds another status. The
            // doubled quotes yield "Status", a case-sensitive column name. Existing estimates get
            // is_recurring false. Deleting a recurring schedule sets the linked estimates'
            // recurring_schedule_id to NULL rather than deleting them.
            migrationBuilder.Sql(@"
ALTER TABLE commission_ledger_items DROP CONSTRAINT IF EXISTS ck_commission_ledger_items_status;
ALTER TABLE commission_ledger_items ADD CONSTRAINT ck_commission_ledger_items_status
  CHECK (""Status"" IN ('eligible','pending_payment','returnable','cleared','paid','cancelled','reversed'));

ALTER TABLE estimates ADD COLUMN IF NOT EXISTS is_recurring boolean NOT NULL DEFAULT false;
ALTER TABLE estimates ADD COLUMN IF NOT EXISTS recurring_schedule_id uuid
  REFERENCES recurring_schedules(id) ON DELETE SET NULL;
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Destructive rollback of additive CHECK + columns intentionally not generated.
            return;
        }
    }
}
