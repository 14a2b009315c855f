/*
 * Binds this migration to AppDbContext and gives it the id EF Core sorts by to order migrations
 * and records once they are applied.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20260729104859_AddAttendanceAndLeave")]
public partial class AddAttendanceAndLeave : Migration
{
    /// <summary>
    /// EF Core creates migrations through a parameterless constructor.
    /// </summary>
    public AddAttendanceAndLeave()
    {
    }
}
