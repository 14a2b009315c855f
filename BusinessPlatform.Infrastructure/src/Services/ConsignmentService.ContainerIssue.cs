using BusinessPlatform.Application.Consignment;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Container consignment business logic (implements the Application port
/// <see cref="IConsignmentService"/>).
/// </summary>
public sealed partial class ConsignmentService : IConsignmentService
{
}

/// <summary>Container issues recorded for an invoice, keyed by invoice line.</summary>
internal static partial class ContainerIssue
{
    public static async Task<System.Collections.Generic.Dictionary<Guid, Issued>> ForInvoiceAsync(AppDbContext db,
        Guid invoiceId, CancellationToken ct)
    {
        // Rounding happens only after loading.
        var rows = await LoadIssuedLinesAsync(db, invoiceId, ct);
        // Lines with zero or negative quantity are dropped. ToDictionary throws on a duplicate
        // LineId.
        return rows.Where(r => r.Qty > decimal.Zero)
            .ToDictionary(r => r.LineId,
                r => new Issued(r.ProductId, r.Qty, Math.Round(r.Cost, 4, MidpointRounding.AwayFromZero)));
    }

    public sealed record Issued(Guid ContainerProductId, decimal Qty, decimal Cost)
    {
        /// <summary>
        /// Guards the division so a zero quantity yields zero unit cost. Unit cost derives from the
        /// already rounded Cost, e.g. 1.2346 over 3 gives 0.41153333....
        /// </summary>
        public decimal UnitCost => Qty > decimal.Zero ? Cost / Qty : decimal.Zero;
    }
}
