/*
 * Redacts an offline sync delta based on the caller's permission strings, returning a copy in
 * which cost fields are zeroed or nulled, balances are zeroed and whole tables are emptied
 * wherever the matching permission is missing.
 */
using BusinessPlatform.Application.Sync;

namespace BusinessPlatform.Api.Security;

/// <summary>Permission-based redaction for the offline snapshot.</summary>
public static class SyncRedaction
{
    public static SyncDelta Apply(SyncDelta delta, IEnumerable<string> permissions)
    {
        // Reuses the caller's set as is, whatever its comparer; any other sequence becomes an
        // ordinal, case-sensitive set, so "cost.view" would not match.
        var p = permissions as IReadOnlySet<string> ?? permissions.ToHashSet(StringComparer.Ordinal);

        var t = delta.Tables;
        bool canCost = p.Contains("Cost.View");
        bool canPayment = p.Contains("Payment.List");
        bool canExpense = p.Contains("Expense.List");
        bool canSales = p.Contains("Sales.List");
        bool canStock = p.Contains("Inventory.View");

        // The same instance comes back only when all five permissions are held; missing any one
        // yields a redacted copy.
        if (canCost && canPayment && canExpense && canSales && canStock)
            return delta; // nothing to redact

        // Invoices need Sales.List to appear at all and Cost.View to keep CogsTotal, so Sales.List
        // alone keeps them with CogsTotal 0.
        return delta with
        {
            Tables = t with
            {
                Products = canCost ? t.Products
                    : t.Products.Select(x => x with { CostPrice = 0m }).ToList(),
                ProductVariants = canCost ? t.ProductVariants
                    : t.ProductVariants.Select(x => x with { CostPriceOverride = null }).ToList(),
                FinancialAccounts = canPayment ? t.FinancialAccounts
                    : t.FinancialAccounts.Select(x => x with { CurrentBalance = 0m }).ToList(),
                Payments = canPayment ? t.Payments : [],
                CashbookEntries = canExpense ? t.CashbookEntries : [],
                SalesInvoices = canSales
                    ? (canCost ? t.SalesInvoices
                        : t.SalesInvoices.Select(x => x with { CogsTotal = 0m }).ToList())
                    : [],
                SalesInvoiceLines = canSales ? t.SalesInvoiceLines : [],
                StockMovements = canStock ? t.StockMovements : []
            }
        };
    }
}
