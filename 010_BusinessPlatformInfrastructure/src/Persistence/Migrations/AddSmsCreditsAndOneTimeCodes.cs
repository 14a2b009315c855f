using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddSmsCreditsAndOneTimeCodes : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Raw SQL because this index is not in the EF model; IF EXISTS keeps the revert from
            // failing when the index is absent.
            migrationBuilder.Sql("DROP INDEX IF EXISTS ix_account_profiles_email_lower;", suppressTransaction: false);

            migrationBuilder.DropTable(
                name: "otp_challenges");

            // Ledger entries and top-up orders are dropped before the wallets table, so any
            // foreign keys pointing at wallets go first.
            migrationBuilder.DropTable(
                name: "sms_credit_entries");

            migrationBuilder.DropTable(
                name: "sms_topup_orders");

            migrationBuilder.DropTable(
                name: "sms_wallets");

            // These indexes are dropped before the columns they may cover, keeping the steps
            // independent of cascading column drops.
            migrationBuilder.DropIndex(
                name: "ix_notification_logs_sms_sent",
                table: "notification_logs");

            migrationBuilder.DropIndex(
                name: "IX_account_profiles_Phone",
                table: "account_profiles");

            migrationBuilder.DropColumn(
                name: "SmsIncludedMonthly",
                table: "plans");

            migrationBuilder.DropColumn(
                name: "SmsRatePerSms",
                table: "plans");

            migrationBuilder.DropColumn(
                name: "Credits",
                table: "notification_logs");

            migrationBuilder.DropColumn(
                name: "PhoneVerifiedAtUtc",
                table: "account_profiles");
        }
    }
}
