/*
 * Declares the ColdStorage migration for AppDbContext, registered under its migration id, and
 * gives it a public parameterless constructor with an empty body.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261116105239_ColdStorage")]
    public partial class ColdStorage : Migration
    {
        /// <summary>
        /// Takes no arguments and sets no state of its own, so construction leaves only what the
        /// Migration base class initializes.
        /// </summary>
        public ColdStorage()
        {
        }
    }
}
