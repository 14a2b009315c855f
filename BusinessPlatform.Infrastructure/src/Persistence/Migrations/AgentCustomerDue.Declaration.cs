using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    public partial class AgentCustomerDue : Migration{}
}
