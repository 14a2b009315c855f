using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using BusinessPlatform.Infrastructure.Persistence;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261001185212_AddDesktopReleaseStoreUrl")]
    /// <inheritdoc />
    public partial class AddDesktopReleaseStoreUrl : Migration
    {
    }
}
