namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
    using Microsoft.EntityFrameworkCore.Storage.Json;

    [DbContext(typeof(AppDbContext))]
    [Migration("20260817070556_AddAffiliateLifetimeCommissionRate")]
    public partial class AddAffiliateLifetimeCommissionRate : Migration
    {
        /// <summary>
        /// Migrations are created through a public parameterless constructor, so keep it without
        /// parameters; the Migration attribute's identifier sets its order.
        /// </summary>
        public AddAffiliateLifetimeCommissionRate()
        {
        }
    }
}
