#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::BusinessPlatform.Infrastructure.Persistence.AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260608055456_InitialCreate")]
    public partial class InitialCreate : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Chart of accounts. ParentId forms a tree, and root accounts have a null ParentId.
            // Type, NormalBalance and ControlType are enums stored as integers, so renumbering
            // their members changes the meaning of rows already stored. BusinessId has no foreign
            // key, so it is not checked against businesses.
            migrationBuilder.CreateTable(
                name: "accounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    ControlType = table.Column<int>(type: "integer", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    DeletedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IsControl = table.Column<bool>(type: "boolean", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    IsSystem = table.Column<bool>(type: "boolean", nullable: false),
                    Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    NormalBalance = table.Column<int>(type: "integer", nullable: false),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    // Ids are uuids with no column default, so every insert must supply its own
                    // key value.
                    table.PrimaryKey("PK_accounts", x => x.Id);
                    // Restrict means a parent account cannot be hard-deleted while any row still
                    // points at it, including soft-deleted children. Children must be removed or
                    // re-parented first. The database does not stop ParentId values from forming a
                    // cycle, nor check that the parent belongs to the same business.
                    table.ForeignKey(
                        name: "FK_accounts_accounts_ParentId",
                        column: x => x.ParentId,
                        principalTable: "accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // No foreign keys and no update columns. BusinessId is nullable, so events outside any
            // business fit. DataJson is jsonb: invalid JSON fails the insert, and key order and
            // whitespace are not preserved. timestamp with time zone keeps only the UTC instant,
            // so a DateTimeOffset reads back with offset zero.
            migrationBuilder.CreateTable(
                name: "activity_logs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Action = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    AegisUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: true),
                    DataJson = table.Column<string>(type: "jsonb", maxLength: 256, nullable: true),
                    EntityId = table.Column<Guid>(type: "uuid", nullable: true),
                    EntityType = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    IpAddress = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    OccurredAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_activity_logs", x => x.Id);
                });

            // CheckIn and CheckOut are times of day with no date or zone, so a check-out after
            // midnight is a smaller value than the check-in. Both are nullable, so a row may carry
            // a Status with no times.
            migrationBuilder.CreateTable(
                name: "attendances",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CheckIn = table.Column<TimeOnly>(type: "time without time zone", nullable: true),
                    CheckOut = table.Column<TimeOnly>(type: "time without time zone", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    EmployeeId = table.Column<Guid>(type: "uuid", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_attendances", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "brands",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    DeletedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_brands", x => x.Id);
                });

            // CurrencyCode is required and holds at most 3 characters; CountryCode holds at most
            // 2; a longer value fails the insert. DefaultTaxRate is numeric(7,4), giving at most
            // 999.9999, and 1000 overflows. FiscalYearStartMonth has no range check in the
            // database. Capabilities is a 32-bit integer.
            migrationBuilder.CreateTable(
                name: "businesses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AddressLine = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    BooksLockedUpTo = table.Column<DateOnly>(type: "date", nullable: true),
                    Capabilities = table.Column<int>(type: "integer", nullable: false),
                    City = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    CountryCode = table.Column<string>(type: "character varying(2)", maxLength: 2, nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    CurrencyCode = table.Column<string>(type: "character varying(3)", maxLength: 3, nullable: false),
                    DefaultTaxComputation = table.Column<int>(type: "integer", nullable: false),
                    DefaultTaxRate = table.Column<decimal>(type: "numeric(7,4)", precision: 7, scale: 4, nullable: false),
                    DeletedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Email = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    FiscalYearStartMonth = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    LegalName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    LogoUrl = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    OwnerUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Phone = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    SignatureUrl = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    TaxRegistrationNo = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    TimeZoneId = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_businesses", x => x.Id);
                });

            // SegmentJson is jsonb and rejects invalid JSON on write. TemplateId has no foreign
            // key.
            migrationBuilder.CreateTable(
                name: "campaigns",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    Channel = table.Column<int>(type: "integer", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    ScheduledAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    SegmentJson = table.Column<string>(type: "jsonb", maxLength: 256, nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    TemplateId = table.Column<Guid>(type: "uuid", nullable: true),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_campaigns", x => x.Id);
                });

            // LedgerAccountId is optional and has no foreign key. Kind is an integer enum and is
            // part of the name uniqueness rule.
            migrationBuilder.CreateTable(
                name: "cashbook_categories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    DeletedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    Kind = table.Column<int>(type: "integer", nullable: false),
                    LedgerAccountId = table.Column<Guid>(type: "uuid", nullable: true),
                    Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cashbook_categories", x => x.Id);
                });

            // Amount and TaxAmount are numeric(18,4): 14 digits before the point and 4 after, up
            // to 99,999,999,999,999.9999. A fifth decimal is rounded on store; a fifteenth integer
            // digit overflows and fails the write. Number holds at most 40 characters.
            migrationBuilder.CreateTable(
                name: "cashbook_entries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CategoryId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    FinancialAccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    IsRecurring = table.Column<bool>(type: "boolean", nullable: false),
                    Kind = table.Column<int>(type: "integer", nullable: false),
                    Note = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    PartyId = table.Column<Guid>(type: "uuid", nullable: true),
                    Reference = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    TaxAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_cashbook_entries", x => x.Id);
                });

            // Self-referencing category tree. SortOrder orders siblings, and the database does not
            // require it to be unique.
            migrationBuilder.CreateTable(
                name: "categories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ParentId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    DeletedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_categories", x => x.Id);
                    // Same rule as the account tree. A category with children cannot be
                    // hard-deleted, and a cycle of ParentId values is not blocked by the database.
                    table.ForeignKey(
                        name: "FK_categories_categories_ParentId",
                        column: x => x.ParentId,
                        principalTable: "categories",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // AegisUserId is optional. BaseSalary is numeric(18,4). DisbursementAccountId has no
            // foreign key.
            migrationBuilder.CreateTable(
                name: "employees",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AegisUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BaseSalary = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    DeletedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Designation = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    DisbursementAccountId = table.Column<Guid>(type: "uuid", nullable: true),
                    Email = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    FullName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    JoinDate = table.Column<DateOnly>(type: "date", nullable: true),
                    Phone = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_employees", x => x.Id);
                });

            // xmin is PostgreSQL's per-row transaction id and changes on every update. With
            // rowVersion: true, EF puts the last-read value into the WHERE clause of each UPDATE
            // and DELETE. If two requests change the same account's CurrentBalance, the later save
            // matches zero rows and fails with a concurrency error rather than silently
            // overwriting.
            migrationBuilder.CreateTable(
                name: "financial_accounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AccountNumber = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    CurrentBalance = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    DeletedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IsDefault = table.Column<bool>(type: "boolean", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    LedgerAccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    OpeningBalance = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_financial_accounts", x => x.Id);
                });

            // The database does not check that EndDate falls after StartDate.
            migrationBuilder.CreateTable(
                name: "fiscal_years",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    EndDate = table.Column<DateOnly>(type: "date", nullable: false),
                    IsClosed = table.Column<bool>(type: "boolean", nullable: false),
                    Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    StartDate = table.Column<DateOnly>(type: "date", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_fiscal_years", x => x.Id);
                });

            // ReversesJournalEntryId has no foreign key. SourceDocumentType is a nullable integer
            // enum that takes part in the unique filtered index on source documents.
            migrationBuilder.CreateTable(
                name: "journal_entries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    IsPosted = table.Column<bool>(type: "boolean", nullable: false),
                    IsReversal = table.Column<bool>(type: "boolean", nullable: false),
                    Memo = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    PostedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ReversesJournalEntryId = table.Column<Guid>(type: "uuid", nullable: true),
                    Source = table.Column<int>(type: "integer", nullable: false),
                    SourceDocumentId = table.Column<Guid>(type: "uuid", nullable: true),
                    SourceDocumentType = table.Column<int>(type: "integer", nullable: true),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_journal_entries", x => x.Id);
                });

            // Body holds up to 4000 characters, ErrorMessage 1024 and ProviderMessageId 128. A
            // longer value fails the write, so text must be cut to fit before saving.
            migrationBuilder.CreateTable(
                name: "notification_logs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Body = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CampaignId = table.Column<Guid>(type: "uuid", nullable: true),
                    Channel = table.Column<int>(type: "integer", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    DeliveredAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    EmployeeId = table.Column<Guid>(type: "uuid", nullable: true),
                    ErrorMessage = table.Column<string>(type: "character varying(1024)", maxLength: 1024, nullable: true),
                    Kind = table.Column<int>(type: "integer", nullable: false),
                    PartyId = table.Column<Guid>(type: "uuid", nullable: true),
                    ProviderMessageId = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                    SentAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    Subject = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    TemplateId = table.Column<Guid>(type: "uuid", nullable: true),
                    ToAddress = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_notification_logs", x => x.Id);
                });

            // Body holds up to 4000 characters. Subject is optional.
            migrationBuilder.CreateTable(
                name: "notification_templates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Body = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    Channel = table.Column<int>(type: "integer", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    DeletedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    Kind = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    Subject = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_notification_templates", x => x.Id);
                });

            // Payload is required and stored as jsonb, so non-JSON fails the insert. BusinessId is
            // nullable, so messages outside any business fit. Error holds up to 2048 characters.
            migrationBuilder.CreateTable(
                name: "outbox_messages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Attempts = table.Column<int>(type: "integer", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: true),
                    Error = table.Column<string>(type: "character varying(2048)", maxLength: 2048, nullable: true),
                    OccurredAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Payload = table.Column<string>(type: "jsonb", maxLength: 256, nullable: false),
                    ProcessedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Type = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_outbox_messages", x => x.Id);
                });

            // Balance is guarded by the same xmin concurrency token. Any update to the party row
            // bumps xmin, so a save based on a stale read fails and must be retried from a fresh
            // read.
            migrationBuilder.CreateTable(
                name: "parties",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AddressLine = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Balance = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    City = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreditLimit = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    DeletedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Email = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    IsSystemWalkIn = table.Column<bool>(type: "boolean", nullable: false),
                    Kind = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    OpeningBalance = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    PaymentTermDays = table.Column<int>(type: "integer", nullable: true),
                    Phone = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    TaxId = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    WhatsApp = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_parties", x => x.Id);
                });

            // Amount and AllocatedAmount are both numeric(18,4). Direction, Method and Status are
            // integer enums. PartyId is optional.
            migrationBuilder.CreateTable(
                name: "payments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AllocatedAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    Direction = table.Column<int>(type: "integer", nullable: false),
                    FinancialAccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    Method = table.Column<int>(type: "integer", nullable: false),
                    Note = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    PartyId = table.Column<Guid>(type: "uuid", nullable: true),
                    Reference = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_payments", x => x.Id);
                });

            // Period is kept as separate year and month integers, which the unique index below
            // combines.
            migrationBuilder.CreateTable(
                name: "payroll_runs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    PaidDate = table.Column<DateOnly>(type: "date", nullable: true),
                    PeriodMonth = table.Column<int>(type: "integer", nullable: false),
                    PeriodYear = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    TotalDeduction = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    TotalGross = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    TotalNet = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_payroll_runs", x => x.Id);
                });

            // Money columns are numeric(18,4). ReorderLevel and SecondaryUnitFactor use
            // numeric(18,6), so a factor like 0.083333 keeps six decimals. MinSellPrice is the
            // only nullable price. BaseUnitId and CategoryId are required but carry no foreign
            // key.
            migrationBuilder.CreateTable(
                name: "products",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BaseUnitId = table.Column<Guid>(type: "uuid", nullable: false),
                    BrandId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CategoryId = table.Column<Guid>(type: "uuid", nullable: false),
                    CostPrice = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    DeletedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Description = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    HasVariants = table.Column<bool>(type: "boolean", nullable: false),
                    ImageUrl = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IsBatchTracked = table.Column<bool>(type: "boolean", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    IsSerialTracked = table.Column<bool>(type: "boolean", nullable: false),
                    LastPurchasePrice = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    MinSellPrice = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    MrpPrice = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    ReorderLevel = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    SalePrice = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    SecondaryUnitFactor = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    SecondaryUnitId = table.Column<Guid>(type: "uuid", nullable: true),
                    Sku = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    TaxCodeId = table.Column<Guid>(type: "uuid", nullable: true),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    WholesalePrice = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_products", x => x.Id);
                });

            // Totals are numeric(18,4). PartyId is required but has no foreign key.
            migrationBuilder.CreateTable(
                name: "purchase_orders",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    ExpectedDate = table.Column<DateOnly>(type: "date", nullable: true),
                    GrandTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Notes = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    PartyId = table.Column<Guid>(type: "uuid", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    SubTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    TaxTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_purchase_orders", x => x.Id);
                });

            // PurchaseId is optional, so a return need not name a purchase. WarehouseId is
            // required.
            migrationBuilder.CreateTable(
                name: "purchase_returns",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    GrandTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Notes = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    PartyId = table.Column<Guid>(type: "uuid", nullable: false),
                    PurchaseId = table.Column<Guid>(type: "uuid", nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    SubTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    TaxTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    WarehouseId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_purchase_returns", x => x.Id);
                });

            // PurchaseOrderId is optional and has no foreign key. Totals, RoundOff and PaidAmount
            // are numeric(18,4).
            migrationBuilder.CreateTable(
                name: "purchases",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    ChargesTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    DiscountTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    DueDate = table.Column<DateOnly>(type: "date", nullable: true),
                    FreightTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    GrandTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Notes = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    PaidAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    PartyId = table.Column<Guid>(type: "uuid", nullable: false),
                    PurchaseOrderId = table.Column<Guid>(type: "uuid", nullable: true),
                    PurchaseType = table.Column<int>(type: "integer", nullable: false),
                    RoundOff = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    SubTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    SupplierInvoiceNo = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    TaxTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    WarehouseId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_purchases", x => x.Id);
                });

            // ValidUntil is optional. RoundOff is stored apart from the other totals.
            migrationBuilder.CreateTable(
                name: "quotations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    ChargesTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    DiscountTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    GrandTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Notes = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    PartyId = table.Column<Guid>(type: "uuid", nullable: false),
                    RoundOff = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    SubTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    TaxTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ValidUntil = table.Column<DateOnly>(type: "date", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_quotations", x => x.Id);
                });

            // CogsTotal sits beside the sale totals. QuotationId and PriceListId are optional and
            // have no foreign key.
            migrationBuilder.CreateTable(
                name: "sales_invoices",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    ChargesTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CogsTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    DiscountTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    DueDate = table.Column<DateOnly>(type: "date", nullable: true),
                    GrandTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Notes = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    PaidAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    PartyId = table.Column<Guid>(type: "uuid", nullable: false),
                    PriceListId = table.Column<Guid>(type: "uuid", nullable: true),
                    QuotationId = table.Column<Guid>(type: "uuid", nullable: true),
                    RoundOff = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    SaleType = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    SubTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    TaxTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    WarehouseId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sales_invoices", x => x.Id);
                });

            // SalesInvoiceId is optional, so a return need not reference an invoice.
            migrationBuilder.CreateTable(
                name: "sales_returns",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CogsTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    GrandTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Notes = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    PartyId = table.Column<Guid>(type: "uuid", nullable: false),
                    SalesInvoiceId = table.Column<Guid>(type: "uuid", nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    SubTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    TaxTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    WarehouseId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sales_returns", x => x.Id);
                });

            // Reason and Status are integer enums. WarehouseId is required.
            migrationBuilder.CreateTable(
                name: "stock_adjustments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    Note = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    Reason = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    WarehouseId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_adjustments", x => x.Id);
                });

            // QtyBase and MovingAvgCost are running values, and xmin makes concurrent updates to
            // one balance row conflict instead of losing an increment. A retry has to reload the
            // row before applying its delta again.
            migrationBuilder.CreateTable(
                name: "stock_balances",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BatchNo = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    ExpiryDate = table.Column<DateOnly>(type: "date", nullable: true),
                    MovingAvgCost = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    QtyBase = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    VariantId = table.Column<Guid>(type: "uuid", nullable: true),
                    WarehouseId = table.Column<Guid>(type: "uuid", nullable: false),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_balances", x => x.Id);
                });

            // Quantities are numeric(18,6) and RunningValue is numeric(18,4). UnitCost keeps six
            // decimals, two more than money columns, e.g. 0.123456 per unit. SourceLineId has no
            // foreign key.
            migrationBuilder.CreateTable(
                name: "stock_movements",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BatchNo = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    MovementType = table.Column<int>(type: "integer", nullable: false),
                    Note = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    OccurredAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    QtyBaseDelta = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    RunningQty = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    RunningValue = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    SourceDocumentId = table.Column<Guid>(type: "uuid", nullable: true),
                    SourceDocumentType = table.Column<int>(type: "integer", nullable: true),
                    SourceLineId = table.Column<Guid>(type: "uuid", nullable: true),
                    UnitCost = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    VariantId = table.Column<Guid>(type: "uuid", nullable: true),
                    WarehouseId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_movements", x => x.Id);
                });

            // The database does not check that FromWarehouseId and ToWarehouseId differ.
            migrationBuilder.CreateTable(
                name: "stock_transfers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    FromWarehouseId = table.Column<Guid>(type: "uuid", nullable: false),
                    Note = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    ToWarehouseId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_transfers", x => x.Id);
                });

            // Rate is numeric(7,4), giving at most 999.9999. Computation is an integer enum.
            migrationBuilder.CreateTable(
                name: "tax_codes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    Computation = table.Column<int>(type: "integer", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    DeletedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    Rate = table.Column<decimal>(type: "numeric(7,4)", precision: 7, scale: 4, nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_tax_codes", x => x.Id);
                });

            // Symbol holds at most 16 characters and is the unique key among live units.
            migrationBuilder.CreateTable(
                name: "units",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    DeletedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    Kind = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    Symbol = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_units", x => x.Id);
                });

            // No index here limits IsDefault to one warehouse per business.
            migrationBuilder.CreateTable(
                name: "warehouses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AddressLine = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    DeletedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IsDefault = table.Column<bool>(type: "boolean", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_warehouses", x => x.Id);
                });

            // Created only after businesses, because its foreign key needs that table to exist.
            // Permissions is bigint, so all 64 bits of a long survive the round trip.
            migrationBuilder.CreateTable(
                name: "business_members",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AegisUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    JoinedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Permissions = table.Column<long>(type: "bigint", nullable: false),
                    Role = table.Column<int>(type: "integer", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_business_members", x => x.Id);
                    // Restrict means a business row cannot be hard-deleted while any member row
                    // references it, active or not. Membership rows must be removed first.
                    table.ForeignKey(
                        name: "FK_business_members_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Created after businesses for its foreign key. Value is optional and holds up to 4000
            // characters.
            migrationBuilder.CreateTable(
                name: "business_settings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Key = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    Value = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_business_settings", x => x.Id);
                    // Restrict means settings rows must be deleted before their business row can
                    // be hard-deleted.
                    table.ForeignKey(
                        name: "FK_business_settings_businesses_BusinessId",
                        column: x => x.BusinessId,
                        principalTable: "businesses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Created after campaigns, its principal table.
            migrationBuilder.CreateTable(
                name: "campaign_recipients",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    CampaignId = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    NotificationLogId = table.Column<Guid>(type: "uuid", nullable: true),
                    PartyId = table.Column<Guid>(type: "uuid", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_campaign_recipients", x => x.Id);
                    // Cascade means deleting a campaign deletes its recipient rows in the same
                    // statement. NotificationLogId has no foreign key, so the linked
                    // notification_logs rows stay.
                    table.ForeignKey(
                        name: "FK_campaign_recipients_campaigns_CampaignId",
                        column: x => x.CampaignId,
                        principalTable: "campaigns",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after employees, its principal table. Amount is numeric(18,4).
            migrationBuilder.CreateTable(
                name: "salary_components",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    EmployeeId = table.Column<Guid>(type: "uuid", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    IsPercentageOfBase = table.Column<bool>(type: "boolean", nullable: false),
                    Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_salary_components", x => x.Id);
                    // Cascade means hard-deleting an employee removes its salary components. Other
                    // tables holding an EmployeeId (attendances, payslips, notification_logs) have
                    // no foreign key here, so their rows stay and keep the old id.
                    table.ForeignKey(
                        name: "FK_salary_components_employees_EmployeeId",
                        column: x => x.EmployeeId,
                        principalTable: "employees",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after journal_entries. LineNo has no uniqueness rule within an entry.
            migrationBuilder.CreateTable(
                name: "journal_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    JournalEntryId = table.Column<Guid>(type: "uuid", nullable: false),
                    AccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Credit = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Debit = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    LineNo = table.Column<int>(type: "integer", nullable: false),
                    Memo = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    PartyId = table.Column<Guid>(type: "uuid", nullable: true),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_journal_lines", x => x.Id);
                    // Each line is one-sided. Both amounts must be zero or more, and at least one
                    // must be zero. Debit 100 / Credit 0 passes; 100 / 50 and -10 / 0 are
                    // rejected; 0 / 0 still passes. The column names are double-quoted because
                    // PostgreSQL folds unquoted identifiers to lower case and would then not find
                    // the mixed-case columns.
                    table.CheckConstraint("ck_journal_line_one_sided", "\"Debit\" >= 0 AND \"Credit\" >= 0 AND (\"Debit\" = 0 OR \"Credit\" = 0)");
                    // Cascade means deleting a journal entry deletes its lines with it. AccountId
                    // and PartyId carry no foreign key, so the database does not check that they
                    // exist.
                    table.ForeignKey(
                        name: "FK_journal_lines_journal_entries_JournalEntryId",
                        column: x => x.JournalEntryId,
                        principalTable: "journal_entries",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after payments. AllocatedAmount is numeric(18,4).
            migrationBuilder.CreateTable(
                name: "payment_allocations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PaymentId = table.Column<Guid>(type: "uuid", nullable: false),
                    AllocatedAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    TargetDocumentId = table.Column<Guid>(type: "uuid", nullable: false),
                    TargetType = table.Column<int>(type: "integer", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_payment_allocations", x => x.Id);
                    // Cascade means deleting a payment deletes its allocations. TargetDocumentId
                    // carries no foreign key, so the database does not check that the target
                    // document exists.
                    table.ForeignKey(
                        name: "FK_payment_allocations_payments_PaymentId",
                        column: x => x.PaymentId,
                        principalTable: "payments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after payroll_runs. Gross, Deduction and Net are stored separately, and the
            // database does not require Net to equal Gross minus Deduction.
            migrationBuilder.CreateTable(
                name: "payslips",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PayrollRunId = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Deduction = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    EmployeeId = table.Column<Guid>(type: "uuid", nullable: false),
                    Gross = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Net = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_payslips", x => x.Id);
                    // Cascade means deleting a payroll run deletes its payslips, and through the
                    // payslip key below, their lines as well.
                    table.ForeignKey(
                        name: "FK_payslips_payroll_runs_PayrollRunId",
                        column: x => x.PayrollRunId,
                        principalTable: "payroll_runs",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after products. UnitId and VariantId are optional.
            migrationBuilder.CreateTable(
                name: "product_barcodes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Barcode = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    IsPrimary = table.Column<bool>(type: "boolean", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    UnitId = table.Column<Guid>(type: "uuid", nullable: true),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    VariantId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_barcodes", x => x.Id);
                    // Restrict means a product cannot be hard-deleted while it still has barcodes.
                    table.ForeignKey(
                        name: "FK_product_barcodes_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Created after products. AttributesJson is required jsonb, so invalid JSON fails the
            // insert.
            migrationBuilder.CreateTable(
                name: "product_variants",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    AttributesJson = table.Column<string>(type: "jsonb", maxLength: 256, nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    DeletedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    PriceOverride = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    Sku = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    VariantName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_variants", x => x.Id);
                    // Restrict means a product cannot be hard-deleted while any variant row,
                    // soft-deleted or not, still references it.
                    table.ForeignKey(
                        name: "FK_product_variants_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Created after purchase_orders. Qty is in the line's unit and QtyBase in the base
            // unit, both numeric(18,6). TaxRate is numeric(7,4).
            migrationBuilder.CreateTable(
                name: "purchase_order_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PurchaseOrderId = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    LineNo = table.Column<int>(type: "integer", nullable: false),
                    LineTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    Qty = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    QtyBase = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    Rate = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    TaxAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    TaxRate = table.Column<decimal>(type: "numeric(7,4)", precision: 7, scale: 4, nullable: false),
                    UnitId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    VariantId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_purchase_order_lines", x => x.Id);
                    // Cascade means deleting a purchase order deletes its lines.
                    table.ForeignKey(
                        name: "FK_purchase_order_lines_purchase_orders_PurchaseOrderId",
                        column: x => x.PurchaseOrderId,
                        principalTable: "purchase_orders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after purchase_returns. BatchNo is optional.
            migrationBuilder.CreateTable(
                name: "purchase_return_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PurchaseReturnId = table.Column<Guid>(type: "uuid", nullable: false),
                    BatchNo = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    LineNo = table.Column<int>(type: "integer", nullable: false),
                    LineTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    Qty = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    QtyBase = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    Rate = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    TaxAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    TaxRate = table.Column<decimal>(type: "numeric(7,4)", precision: 7, scale: 4, nullable: false),
                    UnitId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    VariantId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_purchase_return_lines", x => x.Id);
                    // Cascade means deleting a purchase return deletes its lines.
                    table.ForeignKey(
                        name: "FK_purchase_return_lines_purchase_returns_PurchaseReturnId",
                        column: x => x.PurchaseReturnId,
                        principalTable: "purchase_returns",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after purchases. LandedUnitCost keeps six decimals. MfgDate and ExpiryDate
            // are optional.
            migrationBuilder.CreateTable(
                name: "purchase_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PurchaseId = table.Column<Guid>(type: "uuid", nullable: false),
                    BatchNo = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    DiscountAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    ExpiryDate = table.Column<DateOnly>(type: "date", nullable: true),
                    LandedUnitCost = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    LineNo = table.Column<int>(type: "integer", nullable: false),
                    LineTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    MfgDate = table.Column<DateOnly>(type: "date", nullable: true),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    Qty = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    QtyBase = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    Rate = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    TaxAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    TaxRate = table.Column<decimal>(type: "numeric(7,4)", precision: 7, scale: 4, nullable: false),
                    UnitId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    VariantId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_purchase_lines", x => x.Id);
                    // Cascade means deleting a purchase deletes its lines.
                    table.ForeignKey(
                        name: "FK_purchase_lines_purchases_PurchaseId",
                        column: x => x.PurchaseId,
                        principalTable: "purchases",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after quotations. DiscountPercent and DiscountAmount are both stored.
            migrationBuilder.CreateTable(
                name: "quotation_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    QuotationId = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    DiscountAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    DiscountPercent = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    LineNo = table.Column<int>(type: "integer", nullable: false),
                    LineSubTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    LineTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    Qty = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    QtyBase = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    Rate = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    TaxAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    TaxRate = table.Column<decimal>(type: "numeric(7,4)", precision: 7, scale: 4, nullable: false),
                    UnitId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    VariantId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_quotation_lines", x => x.Id);
                    // Cascade means deleting a quotation deletes its lines.
                    table.ForeignKey(
                        name: "FK_quotation_lines_quotations_QuotationId",
                        column: x => x.QuotationId,
                        principalTable: "quotations",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after sales_invoices. CogsAmount is stored per line.
            migrationBuilder.CreateTable(
                name: "sales_invoice_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    SalesInvoiceId = table.Column<Guid>(type: "uuid", nullable: false),
                    BatchNo = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CogsAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    DiscountAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    DiscountPercent = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    LineNo = table.Column<int>(type: "integer", nullable: false),
                    LineSubTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    LineTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    Qty = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    QtyBase = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    Rate = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    TaxAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    TaxRate = table.Column<decimal>(type: "numeric(7,4)", precision: 7, scale: 4, nullable: false),
                    UnitId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    VariantId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sales_invoice_lines", x => x.Id);
                    // Cascade means deleting a sales invoice deletes its lines. The line's
                    // ProductId, UnitId and VariantId carry no foreign key.
                    table.ForeignKey(
                        name: "FK_sales_invoice_lines_sales_invoices_SalesInvoiceId",
                        column: x => x.SalesInvoiceId,
                        principalTable: "sales_invoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after sales_returns. CogsAmount is stored per line.
            migrationBuilder.CreateTable(
                name: "sales_return_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    SalesReturnId = table.Column<Guid>(type: "uuid", nullable: false),
                    BatchNo = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CogsAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    LineNo = table.Column<int>(type: "integer", nullable: false),
                    LineTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    Qty = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    QtyBase = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    Rate = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    TaxAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    TaxRate = table.Column<decimal>(type: "numeric(7,4)", precision: 7, scale: 4, nullable: false),
                    UnitId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    VariantId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sales_return_lines", x => x.Id);
                    // Cascade means deleting a sales return deletes its lines.
                    table.ForeignKey(
                        name: "FK_sales_return_lines_sales_returns_SalesReturnId",
                        column: x => x.SalesReturnId,
                        principalTable: "sales_returns",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after stock_adjustments. QtyBaseDelta and UnitCost are numeric(18,6).
            migrationBuilder.CreateTable(
                name: "stock_adjustment_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    StockAdjustmentId = table.Column<Guid>(type: "uuid", nullable: false),
                    BatchNo = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    QtyBaseDelta = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    UnitCost = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    VariantId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_adjustment_lines", x => x.Id);
                    // Cascade means deleting a stock adjustment deletes its lines.
                    table.ForeignKey(
                        name: "FK_stock_adjustment_lines_stock_adjustments_StockAdjustmentId",
                        column: x => x.StockAdjustmentId,
                        principalTable: "stock_adjustments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created after stock_transfers. QtyBase is numeric(18,6).
            migrationBuilder.CreateTable(
                name: "stock_transfer_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    StockTransferId = table.Column<Guid>(type: "uuid", nullable: false),
                    BatchNo = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    QtyBase = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    VariantId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_transfer_lines", x => x.Id);
                    // Cascade means deleting a stock transfer deletes its lines.
                    table.ForeignKey(
                        name: "FK_stock_transfer_lines_stock_transfers_StockTransferId",
                        column: x => x.StockTransferId,
                        principalTable: "stock_transfers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Created last, after payslips, which itself comes after payroll_runs.
            migrationBuilder.CreateTable(
                name: "payslip_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PayslipId = table.Column<Guid>(type: "uuid", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    ComponentName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_payslip_lines", x => x.Id);
                    // Cascade means deleting a payslip deletes its lines. This is the last link in
                    // the chain from payroll_runs.
                    table.ForeignKey(
                        name: "FK_payslip_lines_payslips_PayslipId",
                        column: x => x.PayslipId,
                        principalTable: "payslips",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Code is unique per business among live rows only. A soft-deleted account's Code can
            // be reused, but two rows with IsDeleted false and the same Code collide on insert or
            // update. Comparison is case-sensitive, so codes differing only in case are allowed.
            migrationBuilder.CreateIndex(
                name: "IX_accounts_BusinessId_Code",
                table: "accounts",
                columns: new[] { "BusinessId", "Code" },
                unique: true,
                filter: "\"IsDeleted\" = false");

            // Only control accounts are indexed, keyed by ControlType. A lookup must also filter
            // IsControl = true, or PostgreSQL cannot prove the row is covered and will not use
            // this index. The index is not unique, so two control accounts of one type in a
            // business are not rejected.
            migrationBuilder.CreateIndex(
                name: "IX_accounts_BusinessId_ControlType",
                table: "accounts",
                columns: new[] { "BusinessId", "ControlType" },
                filter: "\"IsControl\" = true");

            migrationBuilder.CreateIndex(
                name: "IX_accounts_BusinessId_Type",
                table: "accounts",
                columns: new[] { "BusinessId", "Type" });

            // Lets a delete of an account check for child rows under Restrict without scanning the
            // whole table.
            migrationBuilder.CreateIndex(
                name: "IX_accounts_ParentId",
                table: "accounts",
                column: "ParentId");

            // Serves one user's activity in time order across all businesses, including entries
            // whose BusinessId is null.
            migrationBuilder.CreateIndex(
                name: "IX_activity_logs_AegisUserId_OccurredAtUtc",
                table: "activity_logs",
                columns: new[] { "AegisUserId", "OccurredAtUtc" });

            migrationBuilder.CreateIndex(
                name: "IX_activity_logs_BusinessId_OccurredAtUtc",
                table: "activity_logs",
                columns: new[] { "BusinessId", "OccurredAtUtc" });

            // EntityType leads, so a query must give it to reach the history of one EntityId
            // through this index.
            migrationBuilder.CreateIndex(
                name: "IX_activity_logs_EntityType_EntityId",
                table: "activity_logs",
                columns: new[] { "EntityType", "EntityId" });

            // Allows one attendance row per employee per day. A second check-in on the same Date
            // has to update the existing row; a second insert fails.
            migrationBuilder.CreateIndex(
                name: "IX_attendances_BusinessId_EmployeeId_Date",
                table: "attendances",
                columns: new[] { "BusinessId", "EmployeeId", "Date" },
                unique: true);

            // Brand names are unique per business among live rows. The comparison is
            // case-sensitive, so names differing only in case both pass.
            migrationBuilder.CreateIndex(
                name: "IX_brands_BusinessId_Name",
                table: "brands",
                columns: new[] { "BusinessId", "Name" },
                unique: true,
                filter: "\"IsDeleted\" = false");

            // Finds every business a user belongs to. The unique index below leads with BusinessId
            // and cannot serve a lookup by user alone.
            migrationBuilder.CreateIndex(
                name: "IX_business_members_AegisUserId",
                table: "business_members",
                column: "AegisUserId");

            // A user is a member of a business at most once, and inactive memberships still count.
            // Re-adding a user must reactivate the existing row rather than insert a new one.
            migrationBuilder.CreateIndex(
                name: "IX_business_members_BusinessId_AegisUserId",
                table: "business_members",
                columns: new[] { "BusinessId", "AegisUserId" },
                unique: true);

            // Allows one value per key per business. Saving a setting whose key already exists
            // must update the row; an insert fails.
            migrationBuilder.CreateIndex(
                name: "IX_business_settings_BusinessId_Key",
                table: "business_settings",
                columns: new[] { "BusinessId", "Key" },
                unique: true);

            // This index is not unique, so two businesses may share a name.
            migrationBuilder.CreateIndex(
                name: "IX_businesses_Name",
                table: "businesses",
                column: "Name");

            migrationBuilder.CreateIndex(
                name: "IX_businesses_OwnerUserId",
                table: "businesses",
                column: "OwnerUserId");

            migrationBuilder.CreateIndex(
                name: "IX_campaign_recipients_BusinessId_CampaignId",
                table: "campaign_recipients",
                columns: new[] { "BusinessId", "CampaignId" });

            // A party is a recipient of a given campaign at most once. Adding the same party again
            // fails the insert.
            migrationBuilder.CreateIndex(
                name: "IX_campaign_recipients_BusinessId_CampaignId_PartyId",
                table: "campaign_recipients",
                columns: new[] { "BusinessId", "CampaignId", "PartyId" },
                unique: true);

            // PostgreSQL does not index foreign key columns by itself. Without this, a cascade
            // delete from campaigns would scan campaign_recipients, because the composite indexes
            // lead with BusinessId.
            migrationBuilder.CreateIndex(
                name: "IX_campaign_recipients_CampaignId",
                table: "campaign_recipients",
                column: "CampaignId");

            // Only scheduled campaigns are indexed. A range condition on ScheduledAtUtc already
            // excludes nulls, so such a query can use this index.
            migrationBuilder.CreateIndex(
                name: "IX_campaigns_BusinessId_ScheduledAtUtc",
                table: "campaigns",
                columns: new[] { "BusinessId", "ScheduledAtUtc" },
                filter: "\"ScheduledAtUtc\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_campaigns_BusinessId_Status",
                table: "campaigns",
                columns: new[] { "BusinessId", "Status" });

            // A category name is unique per business and Kind among live rows, so the same name
            // may exist once under each Kind.
            migrationBuilder.CreateIndex(
                name: "IX_cashbook_categories_BusinessId_Kind_Name",
                table: "cashbook_categories",
                columns: new[] { "BusinessId", "Kind", "Name" },
                unique: true,
                filter: "\"IsDeleted\" = false");

            migrationBuilder.CreateIndex(
                name: "IX_cashbook_entries_BusinessId_CategoryId_Date",
                table: "cashbook_entries",
                columns: new[] { "BusinessId", "CategoryId", "Date" });

            migrationBuilder.CreateIndex(
                name: "IX_cashbook_entries_BusinessId_Kind_Date",
                table: "cashbook_entries",
                columns: new[] { "BusinessId", "Kind", "Date" });

            // Entry numbers are unique per business across every Status. A number cannot be reused
            // while its row exists.
            migrationBuilder.CreateIndex(
                name: "IX_cashbook_entries_BusinessId_Number",
                table: "cashbook_entries",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            // This index is not unique, so the same category name may appear more than once in a
            // business.
            migrationBuilder.CreateIndex(
                name: "IX_categories_BusinessId_Name",
                table: "categories",
                columns: new[] { "BusinessId", "Name" });

            migrationBuilder.CreateIndex(
                name: "IX_categories_BusinessId_ParentId",
                table: "categories",
                columns: new[] { "BusinessId", "ParentId" });

            // Backs the Restrict check on the category tree when a category is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_categories_ParentId",
                table: "categories",
                column: "ParentId");

            // Only employees linked to an AegisUserId are indexed. It is not unique, so one
            // AegisUserId may be linked to several employee rows.
            migrationBuilder.CreateIndex(
                name: "IX_employees_AegisUserId",
                table: "employees",
                column: "AegisUserId",
                filter: "\"AegisUserId\" IS NOT NULL");

            // Employee codes are unique among live rows per business.
            migrationBuilder.CreateIndex(
                name: "IX_employees_BusinessId_Code",
                table: "employees",
                columns: new[] { "BusinessId", "Code" },
                unique: true,
                filter: "\"IsDeleted\" = false");

            migrationBuilder.CreateIndex(
                name: "IX_employees_BusinessId_IsActive",
                table: "employees",
                columns: new[] { "BusinessId", "IsActive" });

            // This index is not unique, so several financial accounts may map to the same ledger
            // account.
            migrationBuilder.CreateIndex(
                name: "IX_financial_accounts_BusinessId_LedgerAccountId",
                table: "financial_accounts",
                columns: new[] { "BusinessId", "LedgerAccountId" });

            // Financial account names are unique among live rows per business.
            migrationBuilder.CreateIndex(
                name: "IX_financial_accounts_BusinessId_Name",
                table: "financial_accounts",
                columns: new[] { "BusinessId", "Name" },
                unique: true,
                filter: "\"IsDeleted\" = false");

            // This index is not unique, and the database does not prevent fiscal years from
            // overlapping.
            migrationBuilder.CreateIndex(
                name: "IX_fiscal_years_BusinessId_StartDate",
                table: "fiscal_years",
                columns: new[] { "BusinessId", "StartDate" });

            migrationBuilder.CreateIndex(
                name: "IX_journal_entries_BusinessId_Date",
                table: "journal_entries",
                columns: new[] { "BusinessId", "Date" });

            // Journal numbers are unique per business, reversal entries included.
            migrationBuilder.CreateIndex(
                name: "IX_journal_entries_BusinessId_Number",
                table: "journal_entries",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            // Allows at most one non-reversal entry per business, source document type and source
            // document id. Entries with a null SourceDocumentId, and entries with IsReversal true,
            // fall outside the filter, so any number of them may point at the same document. EF
            // shortened the name with '~' to keep it within PostgreSQL's 63-character identifier
            // limit, so any later operation on this index must use this exact string.
            migrationBuilder.CreateIndex(
                name: "IX_journal_entries_BusinessId_SourceDocumentType_SourceDocumen~",
                table: "journal_entries",
                columns: new[] { "BusinessId", "SourceDocumentType", "SourceDocumentId" },
                unique: true,
                filter: "\"SourceDocumentId\" IS NOT NULL AND \"IsReversal\" = false");

            migrationBuilder.CreateIndex(
                name: "IX_journal_lines_BusinessId_AccountId",
                table: "journal_lines",
                columns: new[] { "BusinessId", "AccountId" });

            migrationBuilder.CreateIndex(
                name: "IX_journal_lines_BusinessId_JournalEntryId",
                table: "journal_lines",
                columns: new[] { "BusinessId", "JournalEntryId" });

            // Lines without a party are left out, which keeps this index to party-tagged lines
            // only.
            migrationBuilder.CreateIndex(
                name: "IX_journal_lines_BusinessId_PartyId",
                table: "journal_lines",
                columns: new[] { "BusinessId", "PartyId" },
                filter: "\"PartyId\" IS NOT NULL");

            // Backs the cascade from journal_entries. The composite index above leads with
            // BusinessId and cannot serve a lookup by JournalEntryId alone.
            migrationBuilder.CreateIndex(
                name: "IX_journal_lines_JournalEntryId",
                table: "journal_lines",
                column: "JournalEntryId");

            // Notifications not tied to a campaign are left out of this index.
            migrationBuilder.CreateIndex(
                name: "IX_notification_logs_BusinessId_CampaignId",
                table: "notification_logs",
                columns: new[] { "BusinessId", "CampaignId" },
                filter: "\"CampaignId\" IS NOT NULL");

            // Notifications without a party are left out of this index.
            migrationBuilder.CreateIndex(
                name: "IX_notification_logs_BusinessId_PartyId",
                table: "notification_logs",
                columns: new[] { "BusinessId", "PartyId" },
                filter: "\"PartyId\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_notification_logs_BusinessId_Status",
                table: "notification_logs",
                columns: new[] { "BusinessId", "Status" });

            // A template name may be used once per channel among live templates, so one name can
            // exist for several channels.
            migrationBuilder.CreateIndex(
                name: "IX_notification_templates_BusinessId_Name_Channel",
                table: "notification_templates",
                columns: new[] { "BusinessId", "Name", "Channel" },
                unique: true,
                filter: "\"IsDeleted\" = false");

            // Only unprocessed messages are in this index. Setting ProcessedAtUtc takes a row out,
            // so the index grows only with the backlog. A polling query must include
            // ProcessedAtUtc IS NULL for PostgreSQL to use it; ordering by OccurredAtUtc then
            // reads the oldest pending message first.
            migrationBuilder.CreateIndex(
                name: "IX_outbox_messages_OccurredAtUtc",
                table: "outbox_messages",
                column: "OccurredAtUtc",
                filter: "\"ProcessedAtUtc\" IS NULL");

            // Only parties with a non-zero balance are indexed. A party whose balance returns to
            // exactly 0 drops out of the index. Queries must carry the same Balance <> 0 condition
            // for PostgreSQL to use it.
            migrationBuilder.CreateIndex(
                name: "IX_parties_BusinessId_Balance",
                table: "parties",
                columns: new[] { "BusinessId", "Balance" },
                filter: "\"Balance\" <> 0");

            migrationBuilder.CreateIndex(
                name: "IX_parties_BusinessId_Kind",
                table: "parties",
                columns: new[] { "BusinessId", "Kind" });

            migrationBuilder.CreateIndex(
                name: "IX_parties_BusinessId_Name",
                table: "parties",
                columns: new[] { "BusinessId", "Name" });

            // This index is not unique, so a phone number may repeat across parties and null
            // phones are allowed.
            migrationBuilder.CreateIndex(
                name: "IX_parties_BusinessId_Phone",
                table: "parties",
                columns: new[] { "BusinessId", "Phone" });

            migrationBuilder.CreateIndex(
                name: "IX_payment_allocations_BusinessId_PaymentId",
                table: "payment_allocations",
                columns: new[] { "BusinessId", "PaymentId" });

            // Allocations for a document are found through TargetType and id together. Querying by
            // TargetDocumentId alone cannot use this index.
            migrationBuilder.CreateIndex(
                name: "IX_payment_allocations_BusinessId_TargetType_TargetDocumentId",
                table: "payment_allocations",
                columns: new[] { "BusinessId", "TargetType", "TargetDocumentId" });

            // Backs the cascade from payments.
            migrationBuilder.CreateIndex(
                name: "IX_payment_allocations_PaymentId",
                table: "payment_allocations",
                column: "PaymentId");

            migrationBuilder.CreateIndex(
                name: "IX_payments_BusinessId_Date",
                table: "payments",
                columns: new[] { "BusinessId", "Date" });

            migrationBuilder.CreateIndex(
                name: "IX_payments_BusinessId_FinancialAccountId_Date",
                table: "payments",
                columns: new[] { "BusinessId", "FinancialAccountId", "Date" });

            // Payment numbers are unique per business.
            migrationBuilder.CreateIndex(
                name: "IX_payments_BusinessId_Number",
                table: "payments",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_payments_BusinessId_PartyId_Date",
                table: "payments",
                columns: new[] { "BusinessId", "PartyId", "Date" });

            // Allows one payroll run per business per year and month. The database does not check
            // that PeriodMonth lies in 1..12.
            migrationBuilder.CreateIndex(
                name: "IX_payroll_runs_BusinessId_PeriodYear_PeriodMonth",
                table: "payroll_runs",
                columns: new[] { "BusinessId", "PeriodYear", "PeriodMonth" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_payslip_lines_BusinessId_PayslipId",
                table: "payslip_lines",
                columns: new[] { "BusinessId", "PayslipId" });

            // Backs the cascade from payslips.
            migrationBuilder.CreateIndex(
                name: "IX_payslip_lines_PayslipId",
                table: "payslip_lines",
                column: "PayslipId");

            migrationBuilder.CreateIndex(
                name: "IX_payslips_BusinessId_EmployeeId",
                table: "payslips",
                columns: new[] { "BusinessId", "EmployeeId" });

            migrationBuilder.CreateIndex(
                name: "IX_payslips_BusinessId_PayrollRunId",
                table: "payslips",
                columns: new[] { "BusinessId", "PayrollRunId" });

            // Backs the cascade from payroll_runs.
            migrationBuilder.CreateIndex(
                name: "IX_payslips_PayrollRunId",
                table: "payslips",
                column: "PayrollRunId");

            // A barcode points at one row per business; the same barcode may repeat across
            // businesses. Unlike SKUs there is no IsDeleted filter, so the old row must be
            // hard-deleted before its barcode can be used again.
            migrationBuilder.CreateIndex(
                name: "IX_product_barcodes_BusinessId_Barcode",
                table: "product_barcodes",
                columns: new[] { "BusinessId", "Barcode" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_product_barcodes_BusinessId_ProductId",
                table: "product_barcodes",
                columns: new[] { "BusinessId", "ProductId" });

            // Backs the Restrict check when a product is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_product_barcodes_ProductId",
                table: "product_barcodes",
                column: "ProductId");

            migrationBuilder.CreateIndex(
                name: "IX_product_variants_BusinessId_ProductId",
                table: "product_variants",
                columns: new[] { "BusinessId", "ProductId" });

            // A variant's Sku is unique among live variants of a business. It is checked
            // separately from product SKUs, so a variant and a product may share a SKU without a
            // conflict.
            migrationBuilder.CreateIndex(
                name: "IX_product_variants_BusinessId_Sku",
                table: "product_variants",
                columns: new[] { "BusinessId", "Sku" },
                unique: true,
                filter: "\"IsDeleted\" = false");

            // Backs the Restrict check when a product is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_product_variants_ProductId",
                table: "product_variants",
                column: "ProductId");

            migrationBuilder.CreateIndex(
                name: "IX_products_BusinessId_CategoryId",
                table: "products",
                columns: new[] { "BusinessId", "CategoryId" });

            migrationBuilder.CreateIndex(
                name: "IX_products_BusinessId_IsActive",
                table: "products",
                columns: new[] { "BusinessId", "IsActive" });

            migrationBuilder.CreateIndex(
                name: "IX_products_BusinessId_Name",
                table: "products",
                columns: new[] { "BusinessId", "Name" });

            // A product's Sku is unique among live products per business. A soft-deleted product
            // frees its SKU for reuse.
            migrationBuilder.CreateIndex(
                name: "IX_products_BusinessId_Sku",
                table: "products",
                columns: new[] { "BusinessId", "Sku" },
                unique: true,
                filter: "\"IsDeleted\" = false");

            migrationBuilder.CreateIndex(
                name: "IX_purchase_lines_BusinessId_ProductId",
                table: "purchase_lines",
                columns: new[] { "BusinessId", "ProductId" });

            migrationBuilder.CreateIndex(
                name: "IX_purchase_lines_BusinessId_PurchaseId",
                table: "purchase_lines",
                columns: new[] { "BusinessId", "PurchaseId" });

            // Backs the cascade from purchases.
            migrationBuilder.CreateIndex(
                name: "IX_purchase_lines_PurchaseId",
                table: "purchase_lines",
                column: "PurchaseId");

            migrationBuilder.CreateIndex(
                name: "IX_purchase_order_lines_BusinessId_PurchaseOrderId",
                table: "purchase_order_lines",
                columns: new[] { "BusinessId", "PurchaseOrderId" });

            // Backs the cascade from purchase_orders.
            migrationBuilder.CreateIndex(
                name: "IX_purchase_order_lines_PurchaseOrderId",
                table: "purchase_order_lines",
                column: "PurchaseOrderId");

            // Purchase order numbers are unique per business.
            migrationBuilder.CreateIndex(
                name: "IX_purchase_orders_BusinessId_Number",
                table: "purchase_orders",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_purchase_orders_BusinessId_PartyId_Date",
                table: "purchase_orders",
                columns: new[] { "BusinessId", "PartyId", "Date" });

            migrationBuilder.CreateIndex(
                name: "IX_purchase_return_lines_BusinessId_PurchaseReturnId",
                table: "purchase_return_lines",
                columns: new[] { "BusinessId", "PurchaseReturnId" });

            // Backs the cascade from purchase_returns.
            migrationBuilder.CreateIndex(
                name: "IX_purchase_return_lines_PurchaseReturnId",
                table: "purchase_return_lines",
                column: "PurchaseReturnId");

            // Purchase return numbers are unique per business.
            migrationBuilder.CreateIndex(
                name: "IX_purchase_returns_BusinessId_Number",
                table: "purchase_returns",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_purchase_returns_BusinessId_PartyId_Date",
                table: "purchase_returns",
                columns: new[] { "BusinessId", "PartyId", "Date" });

            migrationBuilder.CreateIndex(
                name: "IX_purchases_BusinessId_Date",
                table: "purchases",
                columns: new[] { "BusinessId", "Date" });

            // Only purchases whose Status is 1 or 2 are indexed. The filter holds raw enum
            // integers, so renumbering the status enum silently changes which rows it covers. A
            // due-date query must repeat Status IN (1,2) for the index to apply.
            migrationBuilder.CreateIndex(
                name: "IX_purchases_BusinessId_DueDate",
                table: "purchases",
                columns: new[] { "BusinessId", "DueDate" },
                filter: "\"Status\" IN (1,2)");

            // Purchase numbers are unique per business.
            migrationBuilder.CreateIndex(
                name: "IX_purchases_BusinessId_Number",
                table: "purchases",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_purchases_BusinessId_PartyId_Date",
                table: "purchases",
                columns: new[] { "BusinessId", "PartyId", "Date" });

            migrationBuilder.CreateIndex(
                name: "IX_quotation_lines_BusinessId_QuotationId",
                table: "quotation_lines",
                columns: new[] { "BusinessId", "QuotationId" });

            // Backs the cascade from quotations.
            migrationBuilder.CreateIndex(
                name: "IX_quotation_lines_QuotationId",
                table: "quotation_lines",
                column: "QuotationId");

            migrationBuilder.CreateIndex(
                name: "IX_quotations_BusinessId_Date",
                table: "quotations",
                columns: new[] { "BusinessId", "Date" });

            // Quotation numbers are unique per business.
            migrationBuilder.CreateIndex(
                name: "IX_quotations_BusinessId_Number",
                table: "quotations",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_quotations_BusinessId_PartyId_Date",
                table: "quotations",
                columns: new[] { "BusinessId", "PartyId", "Date" });

            migrationBuilder.CreateIndex(
                name: "IX_salary_components_BusinessId_EmployeeId",
                table: "salary_components",
                columns: new[] { "BusinessId", "EmployeeId" });

            // Backs the cascade from employees.
            migrationBuilder.CreateIndex(
                name: "IX_salary_components_EmployeeId",
                table: "salary_components",
                column: "EmployeeId");

            migrationBuilder.CreateIndex(
                name: "IX_sales_invoice_lines_BusinessId_ProductId",
                table: "sales_invoice_lines",
                columns: new[] { "BusinessId", "ProductId" });

            migrationBuilder.CreateIndex(
                name: "IX_sales_invoice_lines_BusinessId_SalesInvoiceId",
                table: "sales_invoice_lines",
                columns: new[] { "BusinessId", "SalesInvoiceId" });

            // Backs the cascade from sales_invoices.
            migrationBuilder.CreateIndex(
                name: "IX_sales_invoice_lines_SalesInvoiceId",
                table: "sales_invoice_lines",
                column: "SalesInvoiceId");

            migrationBuilder.CreateIndex(
                name: "IX_sales_invoices_BusinessId_Date",
                table: "sales_invoices",
                columns: new[] { "BusinessId", "Date" });

            // Same partial rule as for purchases. Only Status 1 or 2 rows are covered, and the
            // integers here must follow any renumbering of the invoice status enum.
            migrationBuilder.CreateIndex(
                name: "IX_sales_invoices_BusinessId_DueDate",
                table: "sales_invoices",
                columns: new[] { "BusinessId", "DueDate" },
                filter: "\"Status\" IN (1,2)");

            // Invoice numbers are unique per business. A cancelled invoice keeps its number while
            // the row exists.
            migrationBuilder.CreateIndex(
                name: "IX_sales_invoices_BusinessId_Number",
                table: "sales_invoices",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_sales_invoices_BusinessId_PartyId_Date",
                table: "sales_invoices",
                columns: new[] { "BusinessId", "PartyId", "Date" });

            migrationBuilder.CreateIndex(
                name: "IX_sales_invoices_BusinessId_Status",
                table: "sales_invoices",
                columns: new[] { "BusinessId", "Status" });

            migrationBuilder.CreateIndex(
                name: "IX_sales_return_lines_BusinessId_SalesReturnId",
                table: "sales_return_lines",
                columns: new[] { "BusinessId", "SalesReturnId" });

            // Backs the cascade from sales_returns.
            migrationBuilder.CreateIndex(
                name: "IX_sales_return_lines_SalesReturnId",
                table: "sales_return_lines",
                column: "SalesReturnId");

            // Sales return numbers are unique per business.
            migrationBuilder.CreateIndex(
                name: "IX_sales_returns_BusinessId_Number",
                table: "sales_returns",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_sales_returns_BusinessId_PartyId_Date",
                table: "sales_returns",
                columns: new[] { "BusinessId", "PartyId", "Date" });

            migrationBuilder.CreateIndex(
                name: "IX_stock_adjustment_lines_BusinessId_StockAdjustmentId",
                table: "stock_adjustment_lines",
                columns: new[] { "BusinessId", "StockAdjustmentId" });

            // Backs the cascade from stock_adjustments.
            migrationBuilder.CreateIndex(
                name: "IX_stock_adjustment_lines_StockAdjustmentId",
                table: "stock_adjustment_lines",
                column: "StockAdjustmentId");

            migrationBuilder.CreateIndex(
                name: "IX_stock_adjustments_BusinessId_Date",
                table: "stock_adjustments",
                columns: new[] { "BusinessId", "Date" });

            // Adjustment numbers are unique per business.
            migrationBuilder.CreateIndex(
                name: "IX_stock_adjustments_BusinessId_Number",
                table: "stock_adjustments",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            // Only batches with an expiry date are indexed, ordered by date within each business.
            migrationBuilder.CreateIndex(
                name: "IX_stock_balances_BusinessId_ExpiryDate",
                table: "stock_balances",
                columns: new[] { "BusinessId", "ExpiryDate" },
                filter: "\"ExpiryDate\" IS NOT NULL");

            // Allows one balance row per product, variant, warehouse and batch within a business.
            // VariantId and BatchNo are nullable, and PostgreSQL treats nulls as distinct in a
            // unique index. Two rows that match on every other column but both hold null in one of
            // those columns are therefore not rejected here. The name is cut with '~' to fit the
            // 63-character identifier limit.
            migrationBuilder.CreateIndex(
                name: "IX_stock_balances_BusinessId_ProductId_VariantId_WarehouseId_B~",
                table: "stock_balances",
                columns: new[] { "BusinessId", "ProductId", "VariantId", "WarehouseId", "BatchNo" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_stock_balances_BusinessId_WarehouseId",
                table: "stock_balances",
                columns: new[] { "BusinessId", "WarehouseId" });

            migrationBuilder.CreateIndex(
                name: "IX_stock_movements_BusinessId_OccurredAtUtc",
                table: "stock_movements",
                columns: new[] { "BusinessId", "OccurredAtUtc" });

            // The column order lets a query for one product in one warehouse read its movements in
            // OccurredAtUtc order straight from the index. A query that skips ProductId can use
            // only the BusinessId prefix. The name is cut with '~' for the 63-character limit.
            migrationBuilder.CreateIndex(
                name: "IX_stock_movements_BusinessId_ProductId_WarehouseId_OccurredAt~",
                table: "stock_movements",
                columns: new[] { "BusinessId", "ProductId", "WarehouseId", "OccurredAtUtc" });

            // Finds movements by source document id. SourceDocumentType is not part of the key, so
            // a query filtering on it scans within the matching ids.
            migrationBuilder.CreateIndex(
                name: "IX_stock_movements_BusinessId_SourceDocumentId",
                table: "stock_movements",
                columns: new[] { "BusinessId", "SourceDocumentId" });

            migrationBuilder.CreateIndex(
                name: "IX_stock_transfer_lines_BusinessId_StockTransferId",
                table: "stock_transfer_lines",
                columns: new[] { "BusinessId", "StockTransferId" });

            // Backs the cascade from stock_transfers.
            migrationBuilder.CreateIndex(
                name: "IX_stock_transfer_lines_StockTransferId",
                table: "stock_transfer_lines",
                column: "StockTransferId");

            migrationBuilder.CreateIndex(
                name: "IX_stock_transfers_BusinessId_Date",
                table: "stock_transfers",
                columns: new[] { "BusinessId", "Date" });

            // Transfer numbers are unique per business.
            migrationBuilder.CreateIndex(
                name: "IX_stock_transfers_BusinessId_Number",
                table: "stock_transfers",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            // Tax code names are unique among live rows per business. A soft-deleted code frees
            // its name.
            migrationBuilder.CreateIndex(
                name: "IX_tax_codes_BusinessId_Name",
                table: "tax_codes",
                columns: new[] { "BusinessId", "Name" },
                unique: true,
                filter: "\"IsDeleted\" = false");

            // Unit symbols are unique among live units per business. The check is case-sensitive,
            // so symbols differing only in case are both accepted.
            migrationBuilder.CreateIndex(
                name: "IX_units_BusinessId_Symbol",
                table: "units",
                columns: new[] { "BusinessId", "Symbol" },
                unique: true,
                filter: "\"IsDeleted\" = false");

            // Warehouse codes are unique among live rows per business.
            migrationBuilder.CreateIndex(
                name: "IX_warehouses_BusinessId_Code",
                table: "warehouses",
                columns: new[] { "BusinessId", "Code" },
                unique: true,
                filter: "\"IsDeleted\" = false");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables with no incoming foreign key are dropped first. Every principal table is
            // dropped only after all tables whose keys point at it, because PostgreSQL refuses to
            // drop a table that a foreign key still references. Dropping a table also drops its
            // indexes and constraints, so none are dropped separately. All stored data is lost.
            migrationBuilder.DropTable(
                name: "accounts");

            migrationBuilder.DropTable(
                name: "activity_logs");

            migrationBuilder.DropTable(
                name: "attendances");

            migrationBuilder.DropTable(
                name: "brands");

            migrationBuilder.DropTable(
                name: "business_members");

            migrationBuilder.DropTable(
                name: "business_settings");

            migrationBuilder.DropTable(
                name: "campaign_recipients");

            migrationBuilder.DropTable(
                name: "cashbook_categories");

            migrationBuilder.DropTable(
                name: "cashbook_entries");

            migrationBuilder.DropTable(
                name: "categories");

            migrationBuilder.DropTable(
                name: "financial_accounts");

            migrationBuilder.DropTable(
                name: "fiscal_years");

            migrationBuilder.DropTable(
                name: "journal_lines");

            migrationBuilder.DropTable(
                name: "notification_logs");

            migrationBuilder.DropTable(
                name: "notification_templates");

            migrationBuilder.DropTable(
                name: "outbox_messages");

            migrationBuilder.DropTable(
                name: "parties");

            migrationBuilder.DropTable(
                name: "payment_allocations");

            migrationBuilder.DropTable(
                name: "payslip_lines");

            migrationBuilder.DropTable(
                name: "product_barcodes");

            migrationBuilder.DropTable(
                name: "product_variants");

            migrationBuilder.DropTable(
                name: "purchase_lines");

            migrationBuilder.DropTable(
                name: "purchase_order_lines");

            migrationBuilder.DropTable(
                name: "purchase_return_lines");

            migrationBuilder.DropTable(
                name: "quotation_lines");

            migrationBuilder.DropTable(
                name: "salary_components");

            migrationBuilder.DropTable(
                name: "sales_invoice_lines");

            migrationBuilder.DropTable(
                name: "sales_return_lines");

            migrationBuilder.DropTable(
                name: "stock_adjustment_lines");

            migrationBuilder.DropTable(
                name: "stock_balances");

            migrationBuilder.DropTable(
                name: "stock_movements");

            migrationBuilder.DropTable(
                name: "stock_transfer_lines");

            migrationBuilder.DropTable(
                name: "tax_codes");

            migrationBuilder.DropTable(
                name: "units");

            migrationBuilder.DropTable(
                name: "warehouses");

            // businesses goes only after business_members and business_settings, whose foreign
            // keys reference it.
            migrationBuilder.DropTable(
                name: "businesses");

            // campaigns goes only after campaign_recipients, which references it.
            migrationBuilder.DropTable(
                name: "campaigns");

            // journal_entries goes only after journal_lines, which references it.
            migrationBuilder.DropTable(
                name: "journal_entries");

            // payments goes only after payment_allocations.
            migrationBuilder.DropTable(
                name: "payments");

            // payslips goes after payslip_lines and before payroll_runs, because it both is
            // referenced and references another table.
            migrationBuilder.DropTable(
                name: "payslips");

            // products goes only after product_barcodes and product_variants; both reference it
            // with Restrict.
            migrationBuilder.DropTable(
                name: "products");

            // purchases goes only after purchase_lines.
            migrationBuilder.DropTable(
                name: "purchases");

            // purchase_orders goes only after purchase_order_lines.
            migrationBuilder.DropTable(
                name: "purchase_orders");

            // purchase_returns goes only after purchase_return_lines.
            migrationBuilder.DropTable(
                name: "purchase_returns");

            // quotations goes only after quotation_lines.
            migrationBuilder.DropTable(
                name: "quotations");

            // employees goes only after salary_components, the one table with a foreign key to it.
            migrationBuilder.DropTable(
                name: "employees");

            // sales_invoices goes only after sales_invoice_lines.
            migrationBuilder.DropTable(
                name: "sales_invoices");

            // sales_returns goes only after sales_return_lines.
            migrationBuilder.DropTable(
                name: "sales_returns");

            // stock_adjustments goes only after stock_adjustment_lines.
            migrationBuilder.DropTable(
                name: "stock_adjustments");

            // stock_transfers goes only after stock_transfer_lines.
            migrationBuilder.DropTable(
                name: "stock_transfers");

            // payroll_runs is dropped last, because payslips referenced it until it was dropped
            // above.
            migrationBuilder.DropTable(
                name: "payroll_runs");
        }
    }
}
