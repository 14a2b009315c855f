using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using BusinessPlatform.Infrastructure.Persistence;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260818055830_AddContainerExchangeAndAdjustmentReversal")]
    public partial class AddContainerExchangeAndAdjustmentReversal : Migration
    {
    }
}
