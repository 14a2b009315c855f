using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261114170426_SubscriptionExpectedAmount")]
    /// <inheritdoc />
    public partial class SubscriptionExpectedAmount : Migration
    {
    }
}
