using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    public partial class PurchaseChargesAndFreeQty : Migration
    {
        /// <summary>
        /// Empty parameterless constructor; EF Core migration tooling instantiates this class.
        /// </summary>
        public PurchaseChargesAndFreeQty()
        {
        }
    }
}
