using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

// ReSharper disable once CheckNamespace
namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
public partial class CustomerReviews : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rollback drops the table with all stored reviews; rows are not preserved, so re-applying
        // Up starts empty.
        migrationBuilder.DropTable(
            name: "customer_reviews");
    }
}
