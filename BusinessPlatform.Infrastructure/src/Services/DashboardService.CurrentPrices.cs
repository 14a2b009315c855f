using static BusinessPlatform.Infrastructure.Services.CostUp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Hardware;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services
{
	/// <summary>
	/// Aggregates for the dashboard: the headline figures, the cashflow and
	/// daily-trend charts, the needs-reorder count, account balances,
	/// expense-by-category, and the current period's receivables/payables.
	/// </summary>
	public sealed partial class DashboardService : IDashboardService
	{
		/// <summary>
		/// Current sale prices of the given products, keyed by product (no variant) and
		/// by product and variant. A variant without its own price takes the product's,
		/// and its change time is then derived from both the product's and its own.
		/// </summary>
		private async Task<Dictionary<(Guid Id, Guid? VariantId), Price>> LoadCurrentPricesAsync(
			AppDbContext db, List<Guid> productIds, CancellationToken cc)
		{
			// Deleted products are skipped, so they have no entry under either key, and neither do
			// their variants.
			var products = await db.Products.AsNoTracking()
				.Where(p => productIds.Contains(p.Id) && !p.IsDeleted)
				.Select(p => new { p.Id, p.Name, p.SalePrice, p.SalePriceChangedAtUtc })
				.ToListAsync(cc);

			// An empty productIds list yields an empty dictionary.
			var dict = new Dictionary<(Guid Id, Guid? VariantId), Price>();
			foreach (var p in products)
				dict[(p.Id, null)] = new Price(p.Name, p.SalePrice, p.SalePriceChangedAtUtc);
			// Product ids are unique here, so ToDictionary cannot throw on a duplicate key.
			var byId = products.ToDictionary(p => p.Id);

			var variants = await db.ProductVariants.AsNoTracking()
				.Where(v => productIds.Contains(v.ProductId) && !v.IsDeleted)
				.Select(v => new { v.Id, v.ProductId, v.VariantName, v.PriceOverride, v.PriceChangedAtUtc })
				.ToListAsync(cc);
			// A variant whose product is not in byId (deleted, or not among productIds) is dropped
			// rather than priced.
			foreach (var v in variants)
				if (byId.TryGetValue(v.ProductId, out var p))
					dict[(p.Id, v.Id)] = new Price(
						$"{p.Name} ({v.VariantName})",
						v.PriceOverride ?? p.SalePrice,
						v.PriceOverride is null ? LaterOf(p.SalePriceChangedAtUtc, v.PriceChangedAtUtc) : v.PriceChangedAtUtc);
			return dict;
		}
	}
}
