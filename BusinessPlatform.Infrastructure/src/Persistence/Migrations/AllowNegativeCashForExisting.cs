/*
 * EF Core migration that, for each business with a non-deleted type 0 or 2 financial account whose
 * current balance is negative, adds a 'cash.allowNegative' setting of 'true'.
 */
using System;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261003055756_AllowNegativeCashForExisting")]
public partial class AllowNegativeCashForExisting : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // GROUP BY yields one row per business even with several negative accounts, and ON
        // CONFLICT skips businesses that already hold this key, so existing values stay unchanged.
        migrationBuilder.Sql(@"
INSERT INTO business_settings (""Id"", ""BusinessId"", ""Key"", ""Value"", ""CreatedAtUtc"", ""CreatedByUserId"")
SELECT gen_random_uuid(), f.""BusinessId"", 'cash.allowNegative', 'true', now(), '00000000-0000-0000-0000-000000000000'
FROM financial_accounts f
WHERE f.""Type"" IN (0, 2) AND f.""CurrentBalance"" < 0 AND NOT f.""IsDeleted""
GROUP BY f.""BusinessId""
ON CONFLICT (""BusinessId"", ""Key"") DO NOTHING;
", false);
    }

    /// <summary>
    /// Rollback removes none of the inserted settings.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
