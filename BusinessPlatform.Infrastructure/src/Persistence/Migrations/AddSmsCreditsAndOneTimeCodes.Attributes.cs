using Microsoft.EntityFrameworkCore.Migrations;
using BusinessPlatform.Infrastructure.Persistence;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Migration("20260901094105_AddSmsCreditsAndOneTimeCodes")]
    public partial class AddSmsCreditsAndOneTimeCodes : Migration
    {
    }
}
