namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    using BusinessPlatform.Infrastructure.Persistence;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

    /// <inheritdoc />
    public partial class ReferralsAndFollowUps : Migration
    {
    }
}
