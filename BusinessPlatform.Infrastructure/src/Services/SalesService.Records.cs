/*
 * Private data carriers that SalesService passes between its methods: consumed stock batches,
 * returned parcels, held ledger lines, delivered sales, job billing parts and pack sale flags.
 */
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Jobs;
using BusinessPlatform.Domain.Packs;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SalesService : ISalesService
{
    private sealed partial record ConsumedStock
    {
        public string BatchNo { get; init; } = null!;
        public decimal Qty { get; init; }
        public decimal Cost { get; init; }
        public DateOnly ReceivedOn { get; init; }
        public DateOnly? ExpiryDate { get; init; }

        /// <summary>
        /// The parameter order fixes the positions used by tuple-style deconstruction, so
        /// reordering it silently swaps same-typed values such as Qty and Cost.
        /// </summary>
        public void Deconstruct(out Guid LineId, out Guid ProductId, out Guid? VariantId, out string BatchNo,
            out decimal Qty, out decimal Cost, out DateOnly ReceivedOn, out DateOnly? ExpiryDate)
        {
            LineId = this.LineId;
            ProductId = this.ProductId;
            VariantId = this.VariantId;
            BatchNo = this.BatchNo;
            Qty = this.Qty;
            Cost = this.Cost;
            ReceivedOn = this.ReceivedOn;
            ExpiryDate = this.ExpiryDate;
        }
    }

    private sealed record ReturnedParcel(DateOnly Date, IReadOnlyDictionary<int, decimal> DamagedQtyByLine, bool KeepAdvanceAsCredit);

    private sealed record HeldLine(ControlAccountType Control, decimal Debit, decimal Credit, string Memo);

    private sealed record DeliveredSale(string Number, Guid PartyId, DateOnly On, decimal Collect);

    private sealed record JobBillParts(ServiceJob Job, List<JobDisbursement> Costs, decimal Total)
    {
        /// <summary>
        /// Reads Id from Job on each access, so it always matches the held job.
        /// </summary>
        public Guid JobId => Job.Id;
    }

    private sealed class PackSale
    {
        /// <summary>
        /// Shared instance that starts with Sells false and no packs, so its Any is false.
        /// </summary>
        public static readonly PackSale None = new();

        public bool Sells { get; set; }

        /// <summary>
        /// True if Sells is set or Packs has an entry; Sells false with two packs still gives true.
        /// </summary>
        public bool Any => Sells || Packs.Count > 0;

        public Dictionary<Guid, CustomerPack> Packs { get; } = new();
    }
}
