using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    public partial class RecurringBackBillAndPeriodIndex : Migration
    {
    }
}
