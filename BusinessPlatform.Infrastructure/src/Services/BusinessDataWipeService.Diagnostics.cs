using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Audit;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Media;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class BusinessDataWipeService
{
    /// <summary>
    /// One row per planned table, keyed by the query's <c>Idx</c> alias.
    /// </summary>
    private sealed record TableCountRow(int Idx, long Rows);

    /// <summary>
    /// The non-owned tenant entity types, child-first: each one comes before the types it points at.
    /// </summary>
    private IReadOnlyList<Type> TenantDeletionOrder()
    {
        // Owned types are left out here; they are removed along with the rows that own them.
        var tenant = _db.Model.GetEntityTypes()
            .Where(t => !t.IsOwned() && typeof(ITenantEntity).IsAssignableFrom(t.ClrType))
            .Select(t => t.ClrType).Distinct().ToList();

        // Owned types count as the entity that owns them.
        Type RootOf(IReadOnlyEntityType et)
        {
            // Follows the chain of owners to the top, so a foreign key on an owned type counts as
            // an edge of the root entity.
            var seen = et;
            while (seen.IsOwned() && seen.FindOwnership() is { } ownership) seen = ownership.PrincipalEntityType;
            return seen.ClrType;
        }

        var set = tenant.ToHashSet();
        var dependents = tenant.ToDictionary(t => t, _ => new HashSet<Type>());
        var indegree = tenant.ToDictionary(t => t, _ => 0);
        foreach (var entityType in _db.Model.GetEntityTypes())
        {
            var from = RootOf(entityType);
            if (!set.Contains(from)) continue;
            foreach (var fk in entityType.GetForeignKeys())
            {
                var to = RootOf(fk.PrincipalEntityType);
                // Self-references and links to non-tenant tables are skipped, as are repeat edges,
                // so each pair adds to the indegree once. The edge runs from the referencing type
                // to the referenced one, so types nothing points at come first.
                if (to == from || !set.Contains(to) || !dependents[from].Add(to)) continue;
                indegree[to]++;
            }
        }

        // Kahn's algorithm with a FIFO: a table goes once nothing still pointing at it is left.
        var ready = new Queue<Type>(tenant.Where(t => indegree[t] == 0));
        var order = new List<Type>(tenant.Count);
        // Example: Line points at Invoice, which points at Party. Line has indegree 0 and goes
        // first, then Invoice, then Party.
        while (ready.Count > 0)
        {
            var t = ready.Dequeue();
            order.Add(t);
            foreach (var child in dependents[t])
                if (--indegree[child] == 0) ready.Enqueue(child);
        }

        // Tables caught in a cycle are appended in model order.
        foreach (var t in tenant)
            if (!order.Contains(t)) order.Add(t);

        return order;
    }

    private static string GroupOf(Type clr)
    {
        var n = clr.Name;
        // Checks run top to bottom and the first match wins. SalesTarget is kept out of Sales so
        // that it falls through to Payroll.
        return n.StartsWith("Journal") ? "Accounting journals"
       : n.StartsWith("Stock") ? "Stock"
       : n is "Category" or "Brand" or "Unit" or "TaxCode" or "PriceList" or "Warehouse" or "PriceListItem" or "ComboComponent" || n.StartsWith("Product") ? "Products"
       : (n.StartsWith("Sale") && n != "SalesTarget") || n.StartsWith("Quotation") || n.StartsWith("Storefront") || n is "WarrantyRecord" or "PartyWaiver" or "PartyWaiverAllocation" or "RewardPointsLedger" ? "Sales"
       : n.StartsWith("Purchase") || n == "RecurringInvoice" ? "Purchases"
       : n is "Payment" or "PaymentAllocation" or "CashCount" or "CashbookEntry" or "LoanRepayment" or "CounterShift" or "AgentTransaction" or "OwnerEquityEntry" or "Loan" or "LoanInstallment" ? "Money"
       : n.StartsWith("Payslip") || n.StartsWith("Payroll") || n is "Attendance" or "LeaveRequest" or "EmployeePayAdjustment" or "SalesTarget" ? "Payroll"
       : n is "Booking" or "Appointment" or "AppointmentLine" or "ServiceConsumable" or "CommissionPayout" or "CommissionReversal" ? "Bookings & services"
       : "Other";
    }

    /// <summary>One stored file: its storage key, image-variant JSON, URL, owner type and kind.</summary>
    private sealed record MediaRow(string StorageKey, string? VariantsJson, string? Url, string? OwnerType, BusinessPlatform.Domain.Enums.MediaKind Kind);

    /// <summary>One entry of a media row's image-variant JSON.</summary>
    internal sealed record ImageVariant(string Key);
}
