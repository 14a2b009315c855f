/*
 * Adds a nullable BranchId to employees, indexes it together with BusinessId, and fills it for
 * existing rows; Down drops the index and the column, which discards the filled values.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261003115920_EmployeeBranch")]
public partial class EmployeeBranch : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is nullable so existing rows can take it before the backfill runs. An
        // employee stays null when no member supplies a branch and the business has no branches.
        migrationBuilder.AddColumn<Guid>(
            name: "BranchId",
            table: "employees",
            type: "uuid",
            nullable: true);

        // BusinessId leads this index, so lookups by business alone can also use it.
        migrationBuilder.CreateIndex(
            name: "IX_employees_BusinessId_BranchId",
            table: "employees",
            columns: new[] { "BusinessId", "BranchId" });

        // Backfill: employee rows that synced from an existing BusinessMember
        // inherit that member's branch. A member with no specific branch (an
        // owner) falls back to their business's default branch.
        migrationBuilder.Sql(@"UPDATE employees e SET ""BranchId"" = COALESCE(
    (SELECT m.""BranchId"" FROM business_members m
      WHERE m.""BusinessId"" = e.""BusinessId"" AND m.""AegisUserId"" = e.""AegisUserId"" AND m.""BranchId"" IS NOT NULL
      LIMIT 1),
    (SELECT b.""Id"" FROM branches b WHERE b.""BusinessId"" = e.""BusinessId""
      ORDER BY b.""IsDefault"" DESC, b.""CreatedAtUtc"" LIMIT 1))
WHERE e.""BranchId"" IS NULL;");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // The index covers BranchId, so it is dropped before the column.
        migrationBuilder.DropIndex(
            name: "IX_employees_BusinessId_BranchId",
            table: "employees");

        migrationBuilder.DropColumn(
            name: "BranchId",
            table: "employees");
    }
}
