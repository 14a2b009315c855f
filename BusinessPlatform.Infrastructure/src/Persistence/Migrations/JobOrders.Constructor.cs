/*
 * Declares an explicit public parameterless constructor for the JobOrders Entity Framework Core
 * migration.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class JobOrders : Migration
    {
        /// <summary>
        /// The body is empty, so only the base Migration constructor runs.
        /// </summary>
        public JobOrders() { }
    }
}
