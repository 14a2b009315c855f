using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20260731093000_AddSubscriptions")]
public partial class AddSubscriptions : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // plans is created first because plan_features and subscriptions both declare foreign keys
        // to it. Created after them, those CreateTable calls would reference a missing principal
        // table. The price columns are numeric(18,4): up to 14 digits before the point and 4
        // after, so 1234.5678 is stored exactly.
        migrationBuilder.CreateTable(
            name: "plans",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Code = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                Name = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                Description = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                PriceMonthly = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                PriceYearly = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                YearlyDiscountType = table.Column<int>(type: "integer", nullable: false),
                YearlyDiscountValue = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                CurrencyCode = table.Column<string>(type: "character varying(3)", maxLength: 3, nullable: false),
                MaxBusinesses = table.Column<int>(type: "integer", nullable: false),
                MaxUsers = table.Column<int>(type: "integer", nullable: false),
                MaxDevices = table.Column<int>(type: "integer", nullable: false),
                TrialDays = table.Column<int>(type: "integer", nullable: false),
                DisplayOrder = table.Column<int>(type: "integer", nullable: false),
                IsPopular = table.Column<bool>(type: "boolean", nullable: false),
                IsActive = table.Column<bool>(type: "boolean", nullable: false),
                IsPublic = table.Column<bool>(type: "boolean", nullable: false),
                CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
            },
            constraints: table =>
            {
                // Id is the only key. Uniqueness of Code is enforced separately by IX_plans_Code
                // further down.
                table.PrimaryKey("PK_plans", x => x.Id);
            });

        // platform_settings has no foreign keys in either direction, so its place among the
        // CreateTable calls does not matter. Key is kept unique by IX_platform_settings_Key.
        migrationBuilder.CreateTable(
            name: "platform_settings",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Key = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                Value = table.Column<string>(type: "text", maxLength: 256, nullable: true),
                CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_platform_settings", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "plan_features",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                PlanId = table.Column<Guid>(type: "uuid", nullable: false),
                FeatureKey = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false),
                Enabled = table.Column<bool>(type: "boolean", nullable: false),
                CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_plan_features", x => x.Id);
                // Restrict means a plans row cannot be deleted while any plan_features row still
                // points at it. Its features have to be removed first.
                table.ForeignKey(
                    name: "FK_plan_features_plans_PlanId",
                    column: x => x.PlanId,
                    principalTable: "plans",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        // subscriptions must come after plans, which its PlanId references. It must also come
        // before subscription_payments, which references it.
        migrationBuilder.CreateTable(
            name: "subscriptions",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                OwnerUserId = table.Column<Guid>(type: "uuid", nullable: false),
                PlanId = table.Column<Guid>(type: "uuid", nullable: false),
                BillingCycle = table.Column<int>(type: "integer", nullable: false),
                Status = table.Column<int>(type: "integer", nullable: false),
                TrialStartUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                TrialEndUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                CurrentPeriodStartUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                CurrentPeriodEndUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                CancelledAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_subscriptions", x => x.Id);
                // A plan that any subscription points at cannot be deleted. The delete fails
                // instead of cascading.
                table.ForeignKey(
                    name: "FK_subscriptions_plans_PlanId",
                    column: x => x.PlanId,
                    principalTable: "plans",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        migrationBuilder.CreateTable(
            name: "subscription_payments",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                SubscriptionId = table.Column<Guid>(type: "uuid", nullable: false),
                PlanId = table.Column<Guid>(type: "uuid", nullable: false),
                BillingCycle = table.Column<int>(type: "integer", nullable: false),
                Amount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                Provider = table.Column<int>(type: "integer", nullable: false),
                SenderMsisdn = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                TrxId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                ScreenshotUrl = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                Note = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                Status = table.Column<int>(type: "integer", nullable: false),
                SubmittedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                ReviewedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                ReviewedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                RejectionReason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                CreditApplied = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                CurrencyCode = table.Column<string>(type: "character varying(3)", maxLength: 3, nullable: false),
                CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_subscription_payments", x => x.Id);
                // Payment rows block deletion of their subscription. PlanId on
                // subscription_payments has no foreign key, so the database does not check it
                // against plans.
                table.ForeignKey(
                    name: "FK_subscription_payments_subscriptions_SubscriptionId",
                    column: x => x.SubscriptionId,
                    principalTable: "subscriptions",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        // A plan has at most one row per FeatureKey, so inserting the same PlanId and FeatureKey
        // twice fails. PlanId leads, so lookups by PlanId alone can also use this index.
        migrationBuilder.CreateIndex(
            name: "IX_plan_features_PlanId_FeatureKey",
            table: "plan_features",
            columns: new[] { "PlanId", "FeatureKey" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_plans_Code",
            table: "plans",
            column: "Code",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_platform_settings_Key",
            table: "platform_settings",
            column: "Key",
            unique: true);

        // Status leads, so a query for one status that filters or orders by SubmittedAtUtc can be
        // served from this index.
        migrationBuilder.CreateIndex(
            name: "IX_subscription_payments_Status_SubmittedAtUtc",
            table: "subscription_payments",
            columns: new[] { "Status", "SubmittedAtUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_subscription_payments_SubscriptionId",
            table: "subscription_payments",
            column: "SubscriptionId");

        // This is a partial unique index. A TrxId may appear only once among rows where it is not
        // null and Status is not 2. Null TrxIds never conflict. Rows with Status 2 are outside the
        // index, so they may share a TrxId with each other and with one indexed row.
        migrationBuilder.CreateIndex(
            name: "IX_subscription_payments_TrxId",
            table: "subscription_payments",
            column: "TrxId",
            unique: true,
            filter: "\"TrxId\" IS NOT NULL AND \"Status\" <> 2");

        // Each OwnerUserId can have only one subscriptions row. Inserting a second row for the
        // same owner fails instead of adding another.
        migrationBuilder.CreateIndex(
            name: "IX_subscriptions_OwnerUserId",
            table: "subscriptions",
            column: "OwnerUserId",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_subscriptions_PlanId",
            table: "subscriptions",
            column: "PlanId");

        migrationBuilder.CreateIndex(
            name: "IX_subscriptions_Status",
            table: "subscriptions",
            column: "Status");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Tables are dropped children first: plan_features and subscription_payments, then
        // subscriptions, then plans last. Dropping a referenced table while its dependents still
        // exist would fail on the foreign keys.
        migrationBuilder.DropTable(
            name: "plan_features");

        migrationBuilder.DropTable(
            name: "platform_settings");

        migrationBuilder.DropTable(
            name: "subscription_payments");

        migrationBuilder.DropTable(
            name: "subscriptions");

        migrationBuilder.DropTable(
            name: "plans");
    }
}
