/*
 * Moves the PostgreSQL schema forward by adding four columns to existing tables and creating eight
 * new tables with their primary keys, foreign keys and indexes, and moves it back by removing
 * them. Up works in dependency order: the new columns first, then the tables, with each table that
 * holds a foreign key created after the tables it points at, then all indexes once every table
 * exists. Down drops each new table, dependents before their principals so no restrict foreign key
 * blocks a drop, and then removes the added columns. Any data stored in the new tables or columns
 * is lost when Down runs.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
public partial class OwnerRound20261015 : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Because the column is non-nullable, PostgreSQL needs a value for rows already in
        // tutorial_videos, so each existing row gets 0 here. Rows inserted later with no value
        // also get 0.
        migrationBuilder.AddColumn<int>(
            name: "GettingStartedOrder",
            table: "tutorial_videos",
            type: "integer",
            nullable: false,
            defaultValue: 0);

        // Existing tutorial_videos rows get false, so none of them is flagged until its value is
        // updated.
        migrationBuilder.AddColumn<bool>(
            name: "ShowOnGettingStarted",
            table: "tutorial_videos",
            type: "boolean",
            nullable: false,
            defaultValue: false);

        // This is nullable with no default, so every existing signup_leads row starts with NULL in
        // this column.
        migrationBuilder.AddColumn<DateTimeOffset>(
            name: "MarketingUnsubscribedAtUtc",
            table: "signup_leads",
            type: "timestamp with time zone",
            nullable: true);

        // The same column name and type are added to account_profiles, and existing rows start as
        // NULL there too.
        migrationBuilder.AddColumn<DateTimeOffset>(
            name: "MarketingUnsubscribedAtUtc",
            table: "account_profiles",
            type: "timestamp with time zone",
            nullable: true);

        // AegisUserId and DeviceId are plain uuid and text columns with no foreign key. The
        // composite unique index created further down is the only rule tying them together.
        migrationBuilder.CreateTable(
            name: "desktop_devices",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                AegisUserId = table.Column<Guid>(type: "uuid", nullable: false),
                DeviceId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                AppVersion = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                LastSeenAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
            },
            constraints: table =>
            {
                // The key is a uuid with no database default, so every insert must supply its own
                // Id.
                table.PrimaryKey("PK_desktop_devices", x => x.Id);
            });

        // Kind here is an integer, while hardware_products stores its Kind as text, so the two
        // columns take different value sets. PlanId is nullable and has no foreign key, so the
        // database does not check that it points at anything.
        migrationBuilder.CreateTable(
            name: "hardware_bundles",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Kind = table.Column<int>(type: "integer", nullable: false),
                Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                NameBn = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                Slug = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: false),
                Description = table.Column<string>(type: "text", maxLength: 256, nullable: true),
                DescriptionBn = table.Column<string>(type: "text", maxLength: 256, nullable: true),
                Price = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                ListPrice = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                Images = table.Column<List<string>>(type: "text[]", nullable: false),
                AdvanceAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                SortOrder = table.Column<int>(type: "integer", nullable: false),
                IsActive = table.Column<bool>(type: "boolean", nullable: false),
                IsPublic = table.Column<bool>(type: "boolean", nullable: false),
                SoftwareKind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                PlanId = table.Column<Guid>(type: "uuid", nullable: true),
                BillingCycle = table.Column<int>(type: "integer", nullable: true),
                CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
            },
            constraints: table =>
            {
                // Rows referenced from hardware_bundle_items cannot be deleted, because that
                // table's foreign key to this key uses Restrict.
                table.PrimaryKey("PK_hardware_bundles", x => x.Id);
            });

        // The money columns are numeric(18,4), which allows 14 digits before the point and 4
        // after, up to 99,999,999,999,999.9999. A value such as 12.34567 is rounded to 12.3457 on
        // store. No check constraint links Subtotal, DeliveryCharge, Total, AdvanceDue and
        // BalanceOnDelivery, so any arithmetic between them has to hold in the writing code.
        migrationBuilder.CreateTable(
            name: "hardware_orders",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Number = table.Column<long>(type: "bigint", nullable: false),
                Status = table.Column<int>(type: "integer", nullable: false),
                CustomerName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                CustomerPhone = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                CustomerEmail = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                Address = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: false),
                District = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                InsideDhaka = table.Column<bool>(type: "boolean", nullable: false),
                Note = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                PaymentOption = table.Column<int>(type: "integer", nullable: false),
                CurrencyCode = table.Column<string>(type: "character varying(3)", maxLength: 3, nullable: false),
                Subtotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                DeliveryCharge = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                Total = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                AdvanceDue = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                BalanceOnDelivery = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                PayMethod = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                PayMethodLabel = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                TrxId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                SenderNumber = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                IdempotencyKey = table.Column<Guid>(type: "uuid", nullable: true),
                LookupCode = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                AttributionJson = table.Column<string>(type: "text", maxLength: 256, nullable: true),
                StockTaken = table.Column<bool>(type: "boolean", nullable: false),
                SubmittedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                ConfirmedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                ConfirmedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                ShippedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                DeliveredAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                ClosedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                ClosedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                CloseReason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                ShippingNote = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
            },
            constraints: table =>
            {
                // Each order line points at this key through a Restrict foreign key, so an order
                // that still has lines cannot be deleted until its lines are removed.
                table.PrimaryKey("PK_hardware_orders", x => x.Id);
            });

        // Images is a non-nullable text[] with no default, so an insert must give at least an
        // empty array. StockOnHand is a plain integer with no check constraint, so the database
        // accepts negative values.
        migrationBuilder.CreateTable(
            name: "hardware_products",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Kind = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                NameBn = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                Slug = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: false),
                Description = table.Column<string>(type: "text", maxLength: 256, nullable: true),
                DescriptionBn = table.Column<string>(type: "text", maxLength: 256, nullable: true),
                Price = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                ListPrice = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                Images = table.Column<List<string>>(type: "text[]", nullable: false),
                StockOnHand = table.Column<int>(type: "integer", nullable: false),
                Warranty = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                WarrantyBn = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                Specs = table.Column<string>(type: "text", maxLength: 256, nullable: true),
                AdvanceAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                SortOrder = table.Column<int>(type: "integer", nullable: false),
                IsActive = table.Column<bool>(type: "boolean", nullable: false),
                IsPublic = table.Column<bool>(type: "boolean", nullable: false),
                CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
            },
            constraints: table =>
            {
                // Both bundle items and, through its own unique index, the Slug column depend on
                // this table, which is why hardware_bundle_items is created only after it.
                table.PrimaryKey("PK_hardware_products", x => x.Id);
            });

        // Status is a smallint, and its values 0 and 1 are the ones picked out by the partial
        // index created later. ClientRequestId is non-nullable and made unique further down, so
        // the same request id cannot create two campaigns.
        migrationBuilder.CreateTable(
            name: "outreach_campaigns",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Name = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                Channels = table.Column<int>(type: "integer", nullable: false),
                Fallback = table.Column<bool>(type: "boolean", nullable: false),
                TemplateKey = table.Column<string>(type: "character varying(48)", maxLength: 48, nullable: false),
                Status = table.Column<short>(type: "smallint", nullable: false),
                ScheduledAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                StartedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                CompletedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                Category = table.Column<string>(type: "character varying(12)", maxLength: 12, nullable: false),
                AudienceKind = table.Column<string>(type: "character varying(12)", maxLength: 12, nullable: false),
                FilterJson = table.Column<string>(type: "text", maxLength: 256, nullable: false),
                OverrideQuietHours = table.Column<bool>(type: "boolean", nullable: false),
                IgnoreFrequencyCap = table.Column<bool>(type: "boolean", nullable: false),
                TitleBn = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                TitleEn = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                BodyBn = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: false),
                BodyEn = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: false),
                LinkPath = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                RecipientCount = table.Column<int>(type: "integer", nullable: false),
                ClientRequestId = table.Column<Guid>(type: "uuid", nullable: false),
                Error = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
            },
            constraints: table =>
            {
                // No table in this migration holds a foreign key to this key.
                // platform_campaign_recipients.CampaignId is an unconstrained uuid.
                table.PrimaryKey("PK_outreach_campaigns", x => x.Id);
            });

        // UserId and LeadId are both nullable, with no check that exactly one of them is set. The
        // per-channel status columns are smallints the database does not interpret. Attempts,
        // NextAttemptAtUtc, ClaimedAtUtc and IsDone are ordinary columns, and the partial pending
        // index below reads IsDone and NextAttemptAtUtc.
        migrationBuilder.CreateTable(
            name: "platform_campaign_recipients",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                CampaignId = table.Column<Guid>(type: "uuid", nullable: false),
                RecipientKey = table.Column<string>(type: "character varying(44)", maxLength: 44, nullable: false),
                UserId = table.Column<Guid>(type: "uuid", nullable: true),
                LeadId = table.Column<Guid>(type: "uuid", nullable: true),
                Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                ToEmail = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                ToPhone = table.Column<string>(type: "character varying(24)", maxLength: 24, nullable: true),
                BusinessId = table.Column<Guid>(type: "uuid", nullable: true),
                IsMarketing = table.Column<bool>(type: "boolean", nullable: false),
                PushStatus = table.Column<short>(type: "smallint", nullable: false),
                InAppStatus = table.Column<short>(type: "smallint", nullable: false),
                EmailStatus = table.Column<short>(type: "smallint", nullable: false),
                SmsStatus = table.Column<short>(type: "smallint", nullable: false),
                Detail = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                Attempts = table.Column<int>(type: "integer", nullable: false),
                NextAttemptAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                ClaimedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                IsDone = table.Column<bool>(type: "boolean", nullable: false),
                SentAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                ClickedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                Language = table.Column<string>(type: "character varying(2)", maxLength: 2, nullable: false),
                VarsJson = table.Column<string>(type: "text", maxLength: 256, nullable: false)
            },
            constraints: table =>
            {
                // CampaignId has no foreign key, so dropping or deleting a campaign row leaves its
                // recipient rows untouched.
                table.PrimaryKey("PK_platform_campaign_recipients", x => x.Id);
            });

        // ProductId and BundleId are nullable with no foreign key, so deleting a product or bundle
        // is not blocked by order lines. Each line keeps its own Name, UnitPrice and plan fields
        // for display.
        migrationBuilder.CreateTable(
            name: "hardware_order_lines",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                OrderId = table.Column<Guid>(type: "uuid", nullable: false),
                ProductId = table.Column<Guid>(type: "uuid", nullable: true),
                BundleId = table.Column<Guid>(type: "uuid", nullable: true),
                Kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                NameBn = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                UnitPrice = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                Quantity = table.Column<int>(type: "integer", nullable: false),
                LineTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                UnitAdvance = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                ComponentsJson = table.Column<string>(type: "text", maxLength: 256, nullable: false),
                SoftwareKind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: true),
                PlanCode = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                PlanName = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                BillingCycle = table.Column<int>(type: "integer", nullable: true)
            },
            constraints: table =>
            {
                // This table is created after hardware_orders because the foreign key below needs
                // the principal table to exist already.
                table.PrimaryKey("PK_hardware_order_lines", x => x.Id);
                // Restrict makes PostgreSQL reject deleting an order while any line still
                // references it, instead of cascading the delete to the lines.
                table.ForeignKey(
                    name: "FK_hardware_order_lines_hardware_orders_OrderId",
                    column: x => x.OrderId,
                    principalTable: "hardware_orders",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        // Each item joins one bundle to one product with a quantity. No check constraint is set on
        // Quantity, so zero or negative counts are accepted.
        migrationBuilder.CreateTable(
            name: "hardware_bundle_items",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BundleId = table.Column<Guid>(type: "uuid", nullable: false),
                ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                Quantity = table.Column<int>(type: "integer", nullable: false)
            },
            constraints: table =>
            {
                // This is created after both hardware_bundles and hardware_products because it
                // holds a foreign key to each of them.
                table.PrimaryKey("PK_hardware_bundle_items", x => x.Id);
                // Deleting a bundle that still has items fails with a foreign key violation.
                table.ForeignKey(
                    name: "FK_hardware_bundle_items_hardware_bundles_BundleId",
                    column: x => x.BundleId,
                    principalTable: "hardware_bundles",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
                // Deleting a product still listed in any bundle fails the same way, so its items
                // must be removed first.
                table.ForeignKey(
                    name: "FK_hardware_bundle_items_hardware_products_ProductId",
                    column: x => x.ProductId,
                    principalTable: "hardware_products",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Restrict);
            });

        // This rejects a second row with the same AegisUserId and DeviceId pair. The same DeviceId
        // may still appear under different AegisUserId values.
        migrationBuilder.CreateIndex(
            name: "IX_desktop_devices_AegisUserId_DeviceId",
            table: "desktop_devices",
            columns: new[] { "AegisUserId", "DeviceId" },
            unique: true);

        // This index is not unique, so one bundle may list the same product on several rows. With
        // BundleId as its leading column, it also serves lookups and foreign key checks on
        // BundleId alone.
        migrationBuilder.CreateIndex(
            name: "IX_hardware_bundle_items_BundleId_ProductId",
            table: "hardware_bundle_items",
            columns: new[] { "BundleId", "ProductId" });

        // The composite index above cannot serve lookups by ProductId alone, because ProductId is
        // its second column. This separate index covers queries by product and the foreign key
        // check when a product is deleted.
        migrationBuilder.CreateIndex(
            name: "IX_hardware_bundle_items_ProductId",
            table: "hardware_bundle_items",
            column: "ProductId");

        // Two bundles cannot share a Slug, and the comparison is case-sensitive text equality.
        migrationBuilder.CreateIndex(
            name: "IX_hardware_bundles_Slug",
            table: "hardware_bundles",
            column: "Slug",
            unique: true);

        // This speeds up loading the lines of one order and the Restrict check that runs when an
        // order is deleted.
        migrationBuilder.CreateIndex(
            name: "IX_hardware_order_lines_OrderId",
            table: "hardware_order_lines",
            column: "OrderId");

        // As a partial unique index, this includes only rows with a key, so any number of orders
        // may have NULL. A second order that reuses a non-null key fails to insert.
        migrationBuilder.CreateIndex(
            name: "IX_hardware_orders_IdempotencyKey",
            table: "hardware_orders",
            column: "IdempotencyKey",
            unique: true,
            filter: "\"IdempotencyKey\" IS NOT NULL");

        // This is not unique, so several orders may share a LookupCode. Rows with a NULL
        // LookupCode are left out of the index entirely.
        migrationBuilder.CreateIndex(
            name: "IX_hardware_orders_LookupCode",
            table: "hardware_orders",
            column: "LookupCode",
            filter: "\"LookupCode\" IS NOT NULL");

        // Number has no identity or default, so each insert supplies the value, and this unique
        // index rejects a repeated Number.
        migrationBuilder.CreateIndex(
            name: "IX_hardware_orders_Number",
            table: "hardware_orders",
            column: "Number",
            unique: true);

        // Status comes first, so a query for one status ordered or ranged by SubmittedAtUtc can
        // walk this index directly.
        migrationBuilder.CreateIndex(
            name: "IX_hardware_orders_Status_SubmittedAtUtc",
            table: "hardware_orders",
            columns: new[] { "Status", "SubmittedAtUtc" });

        // This is a non-unique partial index on TrxId. It supports lookups by transaction id, and
        // the database does not stop two orders from carrying the same TrxId.
        migrationBuilder.CreateIndex(
            name: "IX_hardware_orders_TrxId",
            table: "hardware_orders",
            column: "TrxId",
            filter: "\"TrxId\" IS NOT NULL");

        // Slugs are unique among products, but independently of bundle slugs, so a product and a
        // bundle may share one.
        migrationBuilder.CreateIndex(
            name: "IX_hardware_products_Slug",
            table: "hardware_products",
            column: "Slug",
            unique: true);

        // A retried create that repeats the same ClientRequestId violates this index instead of
        // adding a duplicate campaign.
        migrationBuilder.CreateIndex(
            name: "IX_outreach_campaigns_ClientRequestId",
            table: "outreach_campaigns",
            column: "ClientRequestId",
            unique: true);

        // An empty descending array marks every column of the index as descending, so this single
        // column is stored newest-first. Listings ordered by CreatedAtUtc descending can read it
        // in order.
        migrationBuilder.CreateIndex(
            name: "IX_outreach_campaigns_CreatedAtUtc",
            table: "outreach_campaigns",
            column: "CreatedAtUtc",
            descending: new bool[0]);

        // This partial index holds only campaigns whose Status is 0 or 1, ordered by
        // ScheduledAtUtc. A row leaves the index once its Status changes to any other value, which
        // keeps the index small as campaigns finish.
        migrationBuilder.CreateIndex(
            name: "ix_outreach_campaigns_open",
            table: "outreach_campaigns",
            columns: new[] { "Status", "ScheduledAtUtc" },
            filter: "\"Status\" IN (0, 1)");

        // This supports paging through one campaign's recipients in Id order. For example, a query
        // with CampaignId = c and Id > last, ordered by Id, continues from the last seen row.
        migrationBuilder.CreateIndex(
            name: "IX_platform_campaign_recipients_CampaignId_Id",
            table: "platform_campaign_recipients",
            columns: new[] { "CampaignId", "Id" });

        // This rejects a second row with the same RecipientKey in one campaign. The same key may
        // still appear in other campaigns.
        migrationBuilder.CreateIndex(
            name: "IX_platform_campaign_recipients_CampaignId_RecipientKey",
            table: "platform_campaign_recipients",
            columns: new[] { "CampaignId", "RecipientKey" },
            unique: true);

        // Only rows that are marketing and have a SentAtUtc are indexed. A query can then count or
        // list a recipient key's sent marketing messages within a time window without scanning
        // transactional or unsent rows.
        migrationBuilder.CreateIndex(
            name: "ix_platform_campaign_recipients_cap",
            table: "platform_campaign_recipients",
            columns: new[] { "RecipientKey", "SentAtUtc" },
            filter: "\"IsMarketing\" AND \"SentAtUtc\" IS NOT NULL");

        // Rows drop out of this partial index as soon as IsDone becomes true. In PostgreSQL's
        // default ascending order, rows with a NULL NextAttemptAtUtc sort after every dated row,
        // and Id breaks ties between rows that share a timestamp.
        migrationBuilder.CreateIndex(
            name: "ix_platform_campaign_recipients_pending",
            table: "platform_campaign_recipients",
            columns: new[] { "NextAttemptAtUtc", "Id" },
            filter: "\"IsDone\" = FALSE");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping a table also drops its indexes and constraints, so no DropIndex calls are
        // needed here.
        migrationBuilder.DropTable(
            name: "desktop_devices");

        // Bundle items are dropped before hardware_bundles and hardware_products because their
        // Restrict foreign keys would otherwise block those drops.
        migrationBuilder.DropTable(
            name: "hardware_bundle_items");

        // Order lines are dropped before hardware_orders for the same reason: their foreign key
        // references that table.
        migrationBuilder.DropTable(
            name: "hardware_order_lines");

        // Neither campaign table has a foreign key, so these two could be dropped in any order.
        migrationBuilder.DropTable(
            name: "outreach_campaigns");

        migrationBuilder.DropTable(
            name: "platform_campaign_recipients");

        // By this point no remaining table references hardware_bundles or hardware_products, so
        // the principals can now be dropped.
        migrationBuilder.DropTable(
            name: "hardware_bundles");

        migrationBuilder.DropTable(
            name: "hardware_products");

        // hardware_orders is dropped last among the new tables because its only dependent,
        // hardware_order_lines, was removed above.
        migrationBuilder.DropTable(
            name: "hardware_orders");

        // Dropping the column discards every stored value. Running Up again recreates it with its
        // default of 0, not the old values.
        migrationBuilder.DropColumn(
            name: "GettingStartedOrder",
            table: "tutorial_videos");

        // Re-applying Up resets every row of this column to false.
        migrationBuilder.DropColumn(
            name: "ShowOnGettingStarted",
            table: "tutorial_videos");

        // Any recorded unsubscribe times are lost here, and running Up again brings the column
        // back as all NULL.
        migrationBuilder.DropColumn(
            name: "MarketingUnsubscribedAtUtc",
            table: "signup_leads");

        // This mirrors the signup_leads drop, with the same loss of stored values in
        // account_profiles.
        migrationBuilder.DropColumn(
            name: "MarketingUnsubscribedAtUtc",
            table: "account_profiles");
    }
}
