using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using BusinessPlatform.Infrastructure.Persistence;
#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261017044359_OwnerRound20261015")]
    /// <inheritdoc />
    public partial class OwnerRound20261015 : Migration
    {
    }
}
