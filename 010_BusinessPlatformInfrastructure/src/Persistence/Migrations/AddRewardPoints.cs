using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260630082618_AddRewardPoints")]
    public partial class AddRewardPoints : Migration
    {
        /// <summary>
        /// Empty constructor; the Up and Down changes live in the other part of this partial class.
        /// </summary>
        public AddRewardPoints()
        {
        }
    }
}
