/*
 * Declares an Entity Framework Core migration for AppDbContext, identified to the migrations
 * tooling by its Migration attribute.
 */
namespace BusinessPlatform.Infrastructure.Persistence.Migrations {
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(BusinessPlatform.Infrastructure.Persistence.AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260821095539_AddImpersonationAndPurgeQueue")]
    public partial class AddImpersonationAndPurgeQueue : Microsoft.EntityFrameworkCore.Migrations.Migration {
        /// <summary>
        /// Parameterless so Entity Framework Core can create the migration by reflection.
        /// </summary>
        public AddImpersonationAndPurgeQueue() {
        }
    }
}
