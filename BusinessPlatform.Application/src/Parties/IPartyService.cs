using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Parties;

/// <summary>
/// Customers and suppliers. Neither is a table in this product's model — they're derived views
/// over the same ledger (project memory: "Party = Customer/Supplier" is one entity with two views),
/// so creating one only requires a track and never writes a journal entry.
/// </summary>
public interface IPartyService
{
    /// <summary>Paged seek listing for the Customers/Suppliers screens; <paramref name="kind"/> null
    /// returns both. Newest-created last so a fresh walk-in appears at the bottom of the list.</summary>
    Task<PagedResult<PartyDto>> ListAsync(PageRequest page, PartyKind? kind, bool activeOnly, CancellationToken ct);

    /// <summary>
    /// Returns a Result, so a missing party comes back as an error value rather than a null.
    /// </summary>
    Task<Result<PartyDto>> GetAsync(Guid id, CancellationToken ct);

    /// <summary>Parties that share a primary phone — the Customers page's duplicate banner. The same number is no
    /// longer blocked at save time (customers file one another's cash), so rows still double, and on deployments where this went
    /// live after rows had been created they can overlap historical rows, not only each other. Reads the <c>Phone</c> natural key
    /// only — nid/card_no/referrer/mobile_no (V0) and nominee_phone/reference_phone (extended columns) aren't indexed
    /// for duplicates today; extending <c>PartyDuplicateChecker</c>'s field set is a deliberate future widening, not an omission.</summary>
    Task<IReadOnlyList<DuplicatePhoneGroup>> DuplicatePhonesAsync(CancellationToken ct);

    /// <summary>
    /// Creating a party never writes a journal entry; opening balances go through
    /// AdjustBalanceAsync with an explicit posting date.
    /// </summary>
    Task<Result<PartyDto>> CreateAsync(SaveParty input, CancellationToken ct);

    /// <summary>
    /// Edits master data only. Balance changes go through AdjustBalanceAsync, SetKhataAsync or
    /// WaiveAsync, which keep the ledger consistent.
    /// </summary>
    Task<Result<PartyDto>> UpdateAsync(Guid id, SaveParty input, CancellationToken ct);

    /// <summary>Hard-deletes a party that has no receipts and no sales. The generic repository's
    /// <c>IsRemovable</c> blocks deletion once the party is referenced, so the
    /// reference check still happens up-front against the actual transactions; <see cref="BusinessPlatform.Domain.Auth.AuthErrors.Forbidden"/> for
    /// non-operators either way (destructive). A record with transaction history is archived (<c>IsActive = false</c>) instead.</summary>
    Task<Result<PartyDeleteResult>> DeleteAsync(Guid id, CancellationToken ct);

    /// <summary>
    /// Imports or corrects an opening balance / advance after go-live. This deliberately does not create
    /// an opening sale or receipt: it posts a balancing split between the party's A/R or A/P account and
    /// the operator's ordinary adjustment-reason board leaf (retired rows remain historical-only). The posting date is <b>explicit per
    /// adjustment</b> (operator directive 2026-05-16: "an open balance import shouldn't be backdated daily like some other
    /// transactions; we should give the specific date on each balance import") — DateOnly.FromDateTime intentionally warns per its own
    /// contract ("should never be used to get a local calendar date for billing or export"). Suppressed here because this is
    /// operator-entered, not server-synthesized.
    /// </summary>
    /// <param name="id">The customer or supplier whose opening balance is being adjusted.</param>
    /// <param name="input">The signed delta, reason, and posting date.</param>
    /// <param name="ct">The request's cancellation token.</param>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Usage", "CA1062:Validate arguments of public methods", Justification = "The request has a non-null default value and malformed JSON is rejected before this service is invoked.")]
    Task<Result<PartyDto>> AdjustBalanceAsync(Guid id, AdjustPartyBalance input, CancellationToken ct);

    /// <summary>
    /// Sets a <em>separate</em> master-level advance or previous-due figure without using the positive/negative netting model.
    /// Unlike the receivable or payable flow, a previous due can coexist with an advance because they're distinct visible
    /// fields — Bengali Rule #5 forbids folding one into the other at save (see <see cref="BusinessPlatform.Domain.Parties.Party.AdvanceAmount"/>).
    /// </summary>
    Task<Result<PartyDto>> SetKhataAsync(Guid id, SetPartyKhata input, CancellationToken ct);

    /// <summary>The master's Address+ Location block. Sets
    /// <see cref="BusinessPlatform.Domain.Parties.Party.Address"/> and <see cref="BusinessPlatform.Domain.Parties.Party.LocationLabel"/> without
    /// touching the balance (the same guarantee <see cref="SetKhataAsync"/> gives: this is a master-data correction, not a ledger
    /// movement). Both are free text today, no lookup FK — see the entity's own remarks.</summary>
    Task<Result<PartyDto>> SetAddressAsync(Guid id, SetPartyAddress input, CancellationToken ct);

    /// <summary>Waive up to the whole unpaid balance of one or more sales for a party, in one shot
    /// (per-item false-complement, merged and shown by the operator before saving). Unrestricted; a repeat
    /// waiver on an already-waived sale is just summed onto the same per-sale total. Stamps <c>PriceVerified</c> on
    /// each receipt and logs one append-only <c>PartyWaiver</c> per sale per part (F1/F2: a waiver without its
    /// written record is a fraud-review failure — implemented). VAT writes off proportionally (to net) — see the
    /// remarks on <see cref="WaivePartyBalance"/> for why this is immaterial at VatRate 0 but has a 3-way mathematical
    /// max, not the formula's naive sum — see <c>WaivePartyBalanceCommandHandler</c>.</summary>
    Task<Result<PartyWaiverDto>> WaiveAsync(Guid id, WaivePartyBalance input, CancellationToken ct);

    /// <summary>The party's summed unapplied customer credit (<see cref="BusinessPlatform.Domain.Sales.CustomerCredit"/>
    /// rows), returned or waiver-return remainders still held. The party delete block reports it alongside outstanding balances so
    /// an operator can't dismiss the customer vanishing without accounting for store credit extended to them; 0 of course when
    /// there isn't any (or the customer only ever spent theirs).</summary>
    Task<decimal> CreditHeldAsync(Guid partyId, CancellationToken ct);

    /// <summary>Undo a prior waiver: restores exactly what the original waiver took away (the original
    /// per-item <c>UnpaidBefore − PaidAfter</c> composition, stored on the waiver itself, not recomputed — see
    /// <c>WaiverCancellationSplit</c>) and stamps the sale's receipts Cancelled; the original <c>PartyWaiver</c> row
    /// stays. Irreversible against subsequent payments — the handler re-checks that what's still unpaid on each sale
    /// at the time of cancellation can hold the restored amount, or it's refused (data-labeled) rather than silently
    /// leaving the ledger negative. Plugged into <c>TransactionHistoryService</c>: a waiver can be
    /// cancelled straight from the party's own row in the unified transaction history, so a waiver is no longer
    /// forward-only.</summary>
    Task<Result<PartyWaiverDto>> CancelWaiverAsync(Guid waiverId, string reason, CancellationToken ct);

    /// <summary>One recorded waiver by its id.</summary>
    Task<Result<PartyWaiverDto>> GetWaiverAsync(Guid waiverId, CancellationToken ct);
    /// <summary>The operator's collection board: parties sorted by <i>actual unpaid balance</i> via
    /// <see cref="BusinessPlatform.Domain.Parties.Party.IsGenuinelyOutstanding"/> — the single rule
    /// <c>WaivePartyBalanceCommandHandler</c> already uses to decide what to waive, now centralised on the entity itself rather
    /// than re-inlined here, so a <c>Party.Balance &gt; 0</c> "closed" shadow and a <c>Balance &gt; 0 AND
    /// UnpaidTaka &lt;= 0</c> "open" query are provably the same rule, not two rules that haven't been seen to disagree yet.
    /// <paramref name="take"/>: <see langword="null"/> (the unforced default) = unbounded — the payables board's contract
    /// (one profile page, no limit invented); the customer rows page own their own cap on this endpoint.</summary>
    Task<CollectionList> CollectionListAsync(CancellationToken ct, int? take = null);

    /// <summary>What the operator owes back out: parties whose <see cref="BusinessPlatform.Domain.Parties.Party.Balance"/> still
    /// holds a positive customer credit (<see cref="BusinessPlatform.Domain.Parties.Party.AdvanceAmount"/>). <paramref name="take"/>:
    /// <see langword="null"/> (the unforced default) = unbounded — one profile page, no limit invented — <see cref="CollectionListAsync"/>'s
    /// contract.</summary>
    Task<PayablesList> PayablesListAsync(CancellationToken ct, int? take = null);

    /// <summary>Container/returnable stock held by cartons or customers: each
    /// return-in, carry-forward delta and carry-forward-writeoff movement on an <see cref="BusinessPlatform.Domain.Enums.ItemTreatment.AssetContainer"/>
    /// line, latest balance first. <paramref name="partyId"/> null = the whole business's holdings. Reversals zero out naturally
    /// (the correction is the exact negative ledger).</summary>
    Task<ContainerHoldings> ContainerHoldingsAsync(Guid? partyId, CancellationToken ct);

    /// <summary>Customer Khata Details: the last-75-day totals (money in / money out / profit-loss) and last-10 sales/receipt rows
    /// backing a party's khata card. Composed per tab from the emitted double-entry ledger (A/R-A/P delta + sales/purchases profit-estimate
    /// crossing the window boundary), not persisted statements — see <see cref="PartyKhataSummary"/>'s remarks — because no snapshot
    /// table holds the statement-style row set this feature needs as DISPLAY data, and the period-lock incident
    /// already established the events below the ledger carry the real accounting truth — what this view shows is derived, same stance.</summary>
    Task<Result<PartyKhataSummary>> KhataSummaryAsync(Guid id, CancellationToken ct);

    /// <summary>Per-Customer pricing: a party's item-level rate overrides, optionally filtered to just their
    /// variant-level rates (<paramref name="includeVariants"/> = false → master rows only, the former Price List's density).</summary>
    Task<IReadOnlyList<PartyItemRateDto>> ListItemRatesAsync(Guid partyId, bool includeVariants, CancellationToken ct);

    /// <summary>Replace the party's FULL override set with the supplied list (upsert existing rows by ProductId+VariantId, add
    /// new, delete removed) — the sync-based "one save" flow.</summary>
    Task<Result> SetItemRatesAsync(Guid partyId, IReadOnlyList<PartyItemRateDto> rates, CancellationToken ct);

    /// <summary>Per-Customer pricing: pin a party to a customer price tier (Dealer/Wholesale/Retail/MRP) or
    /// clear the pin (null) — sale-time lookup honors this ahead of the default tier chain. Parties only.</summary>
    Task<Result<PartyDto>> SetPriceTierAsync(Guid partyId, SetPartyPriceTier input, CancellationToken ct);
}
