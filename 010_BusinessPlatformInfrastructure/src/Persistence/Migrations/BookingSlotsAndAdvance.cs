using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    public partial class BookingSlotsAndAdvance : Migration
    {
        /// <summary>
        /// EF Core creates migrations through a parameterless constructor, so this must stay public
        /// and argument-free.
        /// </summary>
        public BookingSlotsAndAdvance()
        {
        }
    }
}
