/*
 * Entity Framework Core migration that creates a PostgreSQL table for customer reviews in Up and
 * removes it in Down, so applying then reverting leaves the schema as it was.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

// ReSharper disable once CheckNamespace
namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20260907093000_CustomerReviews")]
public partial class CustomerReviews : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Column lengths become varchar limits, so PostgreSQL rejects text longer than, for
        // example, 2000 characters in Quote. No column gets a database default, so each insert
        // must supply Id, SortOrder and both flags. Rating has no range check here.
        migrationBuilder.CreateTable(
            name: "customer_reviews",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Source = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                CustomerName = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                ShopName = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: true),
                Quote = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: false),
                Rating = table.Column<int>(type: "integer", nullable: true),
                ImageUrl = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                ImageWidth = table.Column<int>(type: "integer", nullable: true),
                ImageHeight = table.Column<int>(type: "integer", nullable: true),
                SourceUrl = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                ReviewedOn = table.Column<DateOnly>(type: "date", nullable: false),
                SortOrder = table.Column<int>(type: "integer", nullable: false),
                HasPermission = table.Column<bool>(type: "boolean", nullable: false),
                IsPublished = table.Column<bool>(type: "boolean", nullable: false),
                CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
            },
            constraints: table =>
            {
                // Id is the only key or constraint on the table, so duplicate reviews are allowed
                // and the user id columns are not linked to any other table.
                table.PrimaryKey("PK_customer_reviews", x => x.Id);
            });
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table deletes every stored review, so rolling back this migration loses
        // that data.
        migrationBuilder.DropTable(
            name: "customer_reviews");
    }
}
