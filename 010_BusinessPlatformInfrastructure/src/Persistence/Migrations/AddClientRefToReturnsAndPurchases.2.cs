using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260928091633_AddClientRefToReturnsAndPurchases")]
    public partial class AddClientRefToReturnsAndPurchases : Migration
    {
    }
}
