#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

public partial class AddMediaAndLookups : Migration
{
}
