using BusinessPlatform.Infrastructure.Persistence.Seed;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261002130818_AddSubscriptionAppDeviceCaps")]
    public partial class AddSubscriptionAppDeviceCaps : Migration
    {
    }
}
