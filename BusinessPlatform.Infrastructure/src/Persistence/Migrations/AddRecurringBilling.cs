/*
 * Declares a partial Entity Framework Core migration class whose shown body holds only an empty
 * public constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddRecurringBilling : Migration
    {
        /// <summary>
        /// Does no setup of its own; all initialization comes from the Migration base constructor.
        /// </summary>
        public AddRecurringBilling()
        {
        }
    }
}
