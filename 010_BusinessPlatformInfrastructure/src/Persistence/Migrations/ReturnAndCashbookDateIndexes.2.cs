using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261005100909_ReturnAndCashbookDateIndexes")]
    public partial class ReturnAndCashbookDateIndexes : Migration
    {
    }
}
