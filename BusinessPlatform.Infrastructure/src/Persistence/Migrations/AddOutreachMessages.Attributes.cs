namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

    /// <summary>Adds the outreach messages schema.</summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20260916121427_AddOutreachMessages")]
    public partial class AddOutreachMessages : Migration
    {
	}
}
