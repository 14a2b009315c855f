using Microsoft.EntityFrameworkCore.Migrations;
using NpgsqlTypes;
using BusinessPlatform.Infrastructure.Persistence;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddBookingAndAgent : Migration
    {
    }
}
