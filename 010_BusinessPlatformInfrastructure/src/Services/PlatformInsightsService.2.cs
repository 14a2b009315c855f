using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformInsightsService : IPlatformInsightsService
{
    private sealed partial record BusinessRow
    {
        public bool IsActive { get; init; }
        public string? Phone { get; init; }
        public string? Email { get; init; }
        public string? AddressLine { get; init; }
        public string? City { get; init; }
        /// <summary>
        /// Non-nullable yet no default is set, so an object initializer must supply it.
        /// </summary>
        public string CountryCode { get; init; }
        public string CurrencyCode { get; init; }
        public string? TaxRegistrationNo { get; init; }
        public string? LogoUrl { get; init; }
        public DateTimeOffset CreatedAtUtc { get; init; }
    }

    /// <summary>
    /// Counts and values are per business; the 30-day pair covers only recent sales, while
    /// SalesDocs and SalesValue cover all of them.
    /// </summary>
    private sealed record BusinessStats(
        int Products, int Services, int Parties, int Members, int Employees,
        int SalesDocs, decimal SalesValue, int SalesDocs30d, decimal SalesValue30d,
        int PurchaseDocs, DateOnly? LastSaleOn)
    {
        /// <summary>
        /// Stands in for a business with no activity rows, so every count and value reads zero and
        /// LastSaleOn stays null rather than the business being dropped.
        /// </summary>
        public static readonly BusinessStats Empty = new(0, 0, 0, 0, 0, 0, 0m, 0, 0m, 0, null);
    }
}
