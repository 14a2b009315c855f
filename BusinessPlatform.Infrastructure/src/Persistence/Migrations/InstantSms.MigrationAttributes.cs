/*
 * Registers the InstantSms migration with EF Core and ties it to AppDbContext through its
 * migration id.
 */
#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261107190155_InstantSms")]
public partial class InstantSms : Migration
{
    /// <summary>
    /// EF Core creates migrations through a public parameterless constructor.
    /// </summary>
    public InstantSms()
    {
    }
}
