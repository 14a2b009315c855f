#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    using BusinessPlatform.Infrastructure.Persistence;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

    /// <inheritdoc />
    public partial class AddSubscriptionAdminControls : Migration
    {
    }
}
