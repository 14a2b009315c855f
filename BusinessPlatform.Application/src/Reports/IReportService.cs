using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Reports;

/// <summary>
/// The report engine. Every report is on-demand parameterised
/// computation over the source documents — nothing is stored separately.
/// Each report is its own use case, added alongside the
/// documents it summarises; most need accounting.
///
/// The monetary reports — trial balance and the asset/liability schedules —
/// read the signed balance of every account ASOF a date, from the same structural compare of aggregate
/// debit and credit movements the header balances use. All three
/// belong to the Reports menu.
/// </summary>
public interface IReportService
{
    /// <summary>
    /// Reads every account's signed balance as at the given date, from the same debit-versus-credit
    /// compare the header balances use.
    /// </summary>
    Task<TrialBalanceReport> TrialBalanceAsync(DateOnly asOf, CancellationToken ct);
    /// <summary>
    /// The flag picks the asset schedule when true and the liability schedule when false, both read
    /// as at the same date.
    /// </summary>
    Task<AssetLiabilityReport> AssetsLiabilitiesAsync(bool assets, DateOnly asOf, CancellationToken ct);

    /// <summary>
    /// The warranty register — every line sold with a warranty, in a window,
    /// computing each one's end date, days left, and status rather than
    /// reading a stored value that goes stale. Never cached; changes the
    /// moment a new sale lands.
    /// </summary>
    Task<WarrantyRegisterReport> WarrantyRegisterAsync(string? search, WarrantyStatusFilter status, DateOnly from, DateOnly to, CancellationToken ct);
    /// <summary>
    /// Sales over the window, grouped by the channel each sale was attributed to.
    /// </summary>
    Task<SalesByChannelReport> SalesByChannelAsync(DateOnly from, DateOnly to, CancellationToken ct);

    /// <summary>
    /// The commission summary — who is owed
    /// commission, under the per-sale snapshot settlement actually pays (a
    /// later rate change or a swapped share can't rewrite it), with a
    /// per-sale drill-down on the same basis. Voided sales drop out of
    /// <c>CommissionDueRow.Value</c>, so a sale voided after amounts are set
    /// can't leave a phantom payout.
    /// </summary>
    Task<CommissionReport> CommissionReportAsync(DateOnly from, DateOnly to, CancellationToken ct);
    /// <summary>
    /// A paging variant of <see cref="CommissionReportAsync"/>,
    /// paging the flat referrer-per-line rows (<c>referrer.kind == Employee</c>)
    /// rather than whole sales, so pagination count always matches the rows it
    /// returns. Optionally narrowed to one employee (profile "View Sales"
    /// wiring).
    /// </summary>
    Task<ReferralCommissionReport> ReferralCommissionAsync(DateOnly from, DateOnly to, Guid? referrerId, int page, int pageSize, CancellationToken ct);
    /// <summary>
    /// Payroll over the window, computed on demand from posted documents like every other report
    /// here.
    /// </summary>
    Task<PayrollReport> PayrollReportAsync(DateOnly from, DateOnly to, CancellationToken ct);
    /// <summary>
    /// When restricted is set, the caller sees only their own figures; onlyEmployeeId narrows the
    /// report to one employee.
    /// </summary>
    Task<SalesPersonReport> SalesPerformanceAsync(DateOnly from, DateOnly to, Guid? onlyEmployeeId, bool restricted, CancellationToken ct);
    /// <summary>
    /// Profit and loss over the window, derived on demand from the ledger rather than from stored
    /// totals.
    /// </summary>
    Task<ProfitAndLossReport> ProfitAndLossAsync(DateOnly from, DateOnly to, CancellationToken ct);
    /// <summary>
    /// The daily closing report — one day, or a date range against
    /// per-day open/close rows, optionally narrowed to a single salesperson.
    /// Everything derives from the existing ledger, nothing
    /// stored afresh.
    /// </summary>
    Task<DayEndReport> DayEndAsync(DateOnly from, DateOnly to, string? sellerKey, bool isSelfOnly, DashboardScope scope, CancellationToken ct);

    /// <summary>
    /// Resolves a named date period (<c>"","Today","Yesterday","This-Week","Last-Week","This-Month","Last-Month","This-Year","Last-Year"</c>) to a concrete (from, to, firstDayOfWeek) range anchored at <paramref name="anchor"/>. Returns <c>null</c> for an unrecognised <paramref name="period"/> so the web edge can leave a caller's explicit dates untouched rather than overriding them with nothing.
    /// </summary>
    Task<(DateOnly From, DateOnly To, DayOfWeek FirstDayOfWeek)?> PeriodAsync(string period, DateOnly anchor, CancellationToken ct);

    /// <summary>
    /// One day of business — every posted employee transaction (sale,
    /// expense, payroll, commission payment) as a flat chronological listing,
    /// joined to whoever rang it, with a live running balance across the day.
    /// Every row resolves to an edit route through the entity its <c>DocumentId</c>
    /// already names (<see cref="DaybookRow.Kind"/> tells the caller which action to take).
    /// </summary>
    Task<IReadOnlyList<DaybookRow>> DaybookAsync(DateOnly date, CancellationToken ct);
    /// <summary>
    /// The flag limits the register to taxable documents; the same report shape is shared with the
    /// purchase register.
    /// </summary>
    Task<DocumentRegisterReport> SalesReportAsync(DateOnly from, DateOnly to, bool taxableOnly, CancellationToken ct);
    /// <summary>
    /// Mirrors the sales register over purchases, with the same taxableOnly narrowing.
    /// </summary>
    Task<DocumentRegisterReport> PurchaseReportAsync(DateOnly from, DateOnly to, bool taxableOnly, CancellationToken ct);
    /// <summary>
    /// The side register behind a sale-return or
    /// purchase-return — every return in a date range, with value and cash-refund
    /// totals. Grouping how money moved into recovered
    /// (to account) vs cash-handled (credit-note refund / goods swap), else a
    /// refund-spike is invisible here.
    /// </summary>
    Task<ReturnRegisterReport> ReturnRegisterAsync(bool sales, DateOnly from, DateOnly to, CancellationToken ct);
    /// <summary>
    /// A combined listing of every transaction kind over the window, computed on demand.
    /// </summary>
    Task<AllTxnReport> AllTransactionsAsync(DateOnly from, DateOnly to, CancellationToken ct);

    /// <summary>The already-converted/par order(s) behind one recorded order's
    /// conversion link — see <see cref="IReportService.RelatedDocumentsAsync"/>. Returns
    /// empty, not an error, for an order that carries no live link (not yet converted,
    /// cancelled, or never had one).</summary>
    Task<IReadOnlyList<RelatedDocDto>> RelatedDocumentsAsync(string docType, Guid id, CancellationToken ct);

    /// <summary>
    /// The per-transaction feed behind the cashbook's transaction pages — every
    /// cash-affecting move (one per balanced journal) between <paramref name="from"/>
    /// and <paramref name="to"/>, with the account's opening balance and each
    /// move's running change, for one account or all of them.
    /// </summary>
    Task<TxnFeedReport> TransactionsFeedAsync(DateOnly from, DateOnly to, Guid? accountId, DashboardScope scope, CancellationToken ct);
    /// <summary>
    /// Takes no window, so it lists the item catalogue as it stands now.
    /// </summary>
    Task<ItemListReport> ItemListAsync(CancellationToken ct);
    /// <summary>
    /// Income and expense over the window, returned in the cashbook report shape.
    /// </summary>
    Task<CashbookReport> IncomeExpenseAsync(DateOnly from, DateOnly to, CancellationToken ct);
    /// <summary>
    /// Loyalty activity over the window, computed from the source documents.
    /// </summary>
    Task<LoyaltyReport> LoyaltyReportAsync(DateOnly from, DateOnly to, CancellationToken ct);
    /// <summary>
    /// The flag picks expense categories when true and income categories when false.
    /// </summary>
    Task<CategoryReport> CategorySummaryAsync(bool expense, DateOnly from, DateOnly to, CancellationToken ct);
    /// <summary>
    /// Discounts given over the window, derived from the posted sales.
    /// </summary>
    Task<DiscountReport> DiscountReportAsync(DateOnly from, DateOnly to, CancellationToken ct);

    /// <summary>
    /// The per-account transaction listing behind the CASH/BANK Cashbook pages:
    /// one account's rows within the window, the balance carried
    /// in from before <paramref name="from"/>, and each row's running balance.
    /// <paramref name="asset"/> picks the cash accounts (true) or the bank ones (false);
    /// an account is cash when its class is <see cref="AccountType.Cash"/> — one
    /// report serves every Cashbook page, which differ only in the account set
    /// they pick. <paramref name="accountId"/> narrows the selection to exactly
    /// that account (the ledger-row drill-down links here); the report still
    /// renders only that account's own movements, with its opening/closing
    /// carried correctly — unlike <c>/reports/transactions?account=</c>, whose
    /// balance column is that account's own posting running total.
    /// </summary>
    Task<AccountStatementReport> AccountStatementAsync(bool asset, DateOnly from, DateOnly to, CancellationToken ct, Guid? accountId = null);
    /// <summary>Current on-hand per product/variant/warehouse — the
    /// single-SQL weighted-average query; value = qty × cost, uniformly. One row per
    /// storage bin when warehouse locations are enabled and tracking isn't warehouse-wide,
    /// else one warehouse-wide row each.</summary>
    /// <summary>
    /// <paramref name="warehouseId"/> scopes the listing to one warehouse — the
    /// warehouse page's visibility contract ("this warehouse's stock, not the
    /// whole business") must hold at the data layer, not as a cosmetic header.
    /// <paramref name="includeNeverStocked"/> widens the default "on-hand only"
    /// view to include items never counted in this warehouse — a
    /// view-all mode, so an empty shelf is distinguishable from an item that never
    /// existed here. Qty/value stay 0; <c>IsPhantom</c> marks the never-stocked
    /// rows.
    /// </summary>
    Task<IReadOnlyList<StockSummaryRow>> StockSummaryAsync(Guid? warehouseId, CancellationToken ct, bool includeNeverStocked = false);

    /// <summary>Where does one product sit right now — every
    /// bin's on-hand for one product across its variants, a queryable map
    /// in spreadsheet form. The "Where's my item?" search; works equally well for a
    /// counter cashier, a stock keeper, or an owner.</summary>
    Task<IReadOnlyList<StockLocationRow>> StockLocationsAsync(Guid? productId, CancellationToken ct);

    /// <summary>The stock-by-location summary — one row per bin
    /// holding stock, with how many distinct products each holds and how much stock
    /// sits there (absolute, and value at cost). In a dense store a bin holds many
    /// SKUs; this is the at-a-glance shelf view, narrowable to one warehouse.</summary>
    Task<StockByLocationReport> StockByLocationAsync(Guid? warehouseId, CancellationToken ct);

    /// <summary>
    /// Every stock movement, in either direction, for one
    /// product — the recorded-adjustments-only list this page used to be, never
    /// showing stock taken out. <paramref name="type"/> narrows to one kind —
    /// the most common ask here is just <see cref="Domain.Enums.StockMovementType.Adjustment"/>,
    /// the corrections this page existed for, filtered down from whatever it
    /// otherwise shows.
    /// </summary>
    Task<PagedResult<StockMovementRow>> StockMovementsAsync(Guid? productId, Guid? warehouseId, Domain.Enums.StockMovementType? type, DateOnly? from, DateOnly? to, PageRequest page, CancellationToken ct);

    /// <summary>
    /// The "login-attributed history": the same
    /// movement ledger as <see cref="StockMovementsAsync"/>, but cursor-paged
    /// (capped) and optionally narrowed to one user via the shared
    /// <see cref="StockHistoryOptions"/> contract — so the report, the product
    /// page's recent stock, and the warehouse page never drift in which
    /// movements they treat as in scope.
    /// </summary>
    Task<StockHistoryFeed> StockHistoryAsync(Guid? productId, Guid? warehouseId, Domain.Enums.StockMovementType? type, DateOnly from, DateOnly to, string? cursor, int pageSize, CancellationToken ct, Guid? byUserId = null);

    /// <summary>The receivables (or payables) ageing schedule as at a
    /// date — outstanding documents bucketed by days overdue, against NetReceivables/Payables.</summary>
    Task<AgeingReport> AgeingAsync(bool receivables, DateOnly asOf, CancellationToken ct);

    /// <summary>Expiry-tracked (pharmacy) stock ranked by days to expiry — expired,
    /// near-expiry (within <paramref name="withinDays"/> when given), or all; on hand only.</summary>
    Task<ExpiryReport> ExpiryAsync(int? withinDays, Guid? warehouseId, CancellationToken ct);
    /// <summary>In-stock products with no sale in the last <paramref name="idleDays"/>
    /// days — dead stock, locked in cash that isn't moving.</summary>
    Task<SlowStockReport> SlowStockAsync(int idleDays, CancellationToken ct);
    /// <summary>Peak selling hours — the store-local hour (0–23) when sales are
    /// heaviest, by sales head, value, or the cashier on duty.</summary>
    Task<PeakHoursReport> PeakHoursAsync(DateOnly from, DateOnly to, CancellationToken ct);
    /// <summary>Per-product sales performance and margin — quantity, revenue, COGS
    /// and gross profit over <paramref name="from"/>–<paramref name="to"/>, with purchase/stock value.</summary>
    /// <summary>
    /// The product performance table behind the reports index's "Product
    /// Performance" tile — per-product sales quantity, revenue, cost
    /// of goods sold, gross profit, margin %, plus purchase value and current
    /// stock value — over one date range, sortable by any of those columns
    /// (<paramref name="sortBy"/>). Reads ledger movements, not the Stock header
    /// balance — qty/value "as at to" (the day-end-closing shape: to's
    /// own day included, matching "here's what we had at day-end"). Lives on
    /// the same report service as <see cref="ProductAnalysisAsync"/>, not
    /// beside <see cref="ProductPerformanceReport"/>'s neighbours, because
    /// every "today-able" report on this service shares the one business-local
    /// clock — there is no separate reports service for a later-added tile to
    /// drift off.
    /// </summary>
    Task<ProductPerformanceReport> ProductPerformanceAsync(DateOnly from, DateOnly to, ProductPerformanceSort sortBy, CancellationToken ct);

    /// <summary>
    /// One product's own performance over every month, each month's series
    /// measured the same way its containing day-range is — as at month-end
    /// (not month-beginning-to-month-end; read "month" as selecting which
    /// day-range the as-at anchors on, not as a chart axis label).
    /// Three anchored windows
    /// (custom / year-end / today), each with its budget-vs-actual against
    /// the same <c>ProductBudgets</c> source the dashboard and owner home read.
    /// </summary>
    Task<ProductAnalysisDto?> ProductAnalysisAsync(Guid productId, int months, CancellationToken ct);
    /// <summary>
    /// The category performance page ("Category Performance", reports
    /// index tile) — per-category sales revenue, cost, profit, margin, plus a
    /// current stock-value tile, over one date range; Already Built — Category Sales
    /// Performance. Reads ledger movements, not the
    /// Stock header balance — qty/value "as at to" (the day-end-closing
    /// shape). Per-category rows are linear; only the three header summary
    /// totals go through <c>RepricedAsync</c>'s weighted-average continuity —
    /// the same shape as <see cref="ProductPerformanceAsync"/>. Lives on the
    /// same report service as <see cref="ProductPerformanceAsync"/> for the
    /// same reason that one does (one business-local clock, the
    /// service-locates-one-BusinessContext).
    /// </summary>
    Task<CategoryPerformanceReport> CategoryPerformanceAsync(DateOnly from, DateOnly to, CancellationToken ct);

    /// <summary>
    /// "Branch Performance" — per-warehouse-bin sales revenue, cost, and
    /// profit over one date range, graded by staffing and flagged a liability or
    /// quiet. Lives on the same report service as the product/category/discount
    /// reports: "today" is resolved by the service itself, not passed down from a
    /// caller whose clock might not be, or might disagree with, the store.
    /// </summary>
    Task<BranchPerformanceReport> BranchPerformanceAsync(DateOnly from, DateOnly to, CancellationToken ct);

    /// <summary>
    /// "Counter & Shift Performance" — per-(counter, shift) sales, net
    /// discount given, and invoice count over one date range. Lives on the same
    /// report service as <see cref="BranchPerformanceAsync"/> for the same reason:
    /// "today" is resolved by the service itself (the business-local clock), not
    /// passed down from a caller whose clock might not be, or might disagree with,
    /// the store's.
    /// </summary>
    Task<CounterShiftReport> CounterShiftsAsync(DateOnly from, DateOnly to, CancellationToken ct);

    /// <summary>
    /// "Online Store" report — Already Built — Online Store module (distinct from the
    /// sales-channel column the main sales tables already carry).
    /// </summary>
    Task<OnlineStoreReport> OnlineStoreAsync(DateOnly from, DateOnly to, CancellationToken ct);
    /// <summary>
    /// "EMI" report — Already Built — EMI module, using the shared definition of an
    /// instalment's due date, paid-date, and status (<c>EmiInstalmentMath</c>).
    /// </summary>
    Task<EmiReport> EmiAsync(DateOnly from, DateOnly to, CancellationToken ct);
    /// <summary>
    /// "Smarter ordering and stock": trailing 30-day sales
    /// velocity per product/variant (a short trailing window, not a long-run
    /// average) plus a coarse reorder flag (out of stock now — this
    /// keeps the model simple). A Back Office report page points at it; nothing
    /// here touches posting or the Stock header balance.
    /// </summary>
    Task<SalesForecastDto> SalesForecastAsync(CancellationToken ct);
    /// <summary>
    /// The top-parties report ("Debtors/Creditors report", reports index
    /// tiles "Top Ten Customers"/"Top Ten Suppliers") — parties ranked by total
    /// net business over one date range; Already Built — Top party
    /// performance report — see <see cref="TopPartiesReport"/>. Counts posted
    /// credit sales/purchases only, not a ranking of everyone with an invoice or
    /// bill, cash or credit.
    /// <para>
    /// Top 10 per section, larger than the sales-tile convention (top 5) —
    /// <see cref="SalesPersonReport"/> and <see cref="ReferralCommissionReport"/>
    /// only, by explicit product decision. Equal-figure ties are
    /// backend tiebreak: rank order among equal figures is unspecified, which
    /// is fine — the UI sets them apart visually, not by relying on that
    /// order.
    /// </para>
    /// </summary>
    Task<TopPartiesReport> TopPartiesAsync(bool customers, DateOnly from, DateOnly to, CancellationToken ct);

    /// <summary>
    /// "Receivable & Payable" — the accounts-board pages (Debtors, Net Receivable) and the Creditor/Appointee→Payable Balance tile. A population, not a range: "balance due to us (resp. from us) once opening + sales/purchases − returns − cash" — read party's own posted <c>Customers</c>/<c>Suppliers</c> account balance, not a recomputation from source documents. "Today" is the service's own business-local clock, never the caller's. "Current" is still the observed cutoff — see
    /// <see cref="PartyBalancesReport"/>'s doc LIMITATION.
    /// </summary>
    Task<PartyBalancesReport> PartyBalancesAsync(CancellationToken ct);

    /// <summary>
    /// "Creditors & Payable" (Appointee ≡ Creditor) / "Debtors &
    /// Receivable" (Customer) — the right sidebar's year-end balance about a
    /// date, against that party's creation date, and a period turnover over a
    /// chosen window. A population, not a range's own turnover — see
    /// <see cref="PartySummaryReport"/>'s doc LIMITATION. "Today" is the
    /// service's own business-local clock, never the caller's.
    /// </summary>
    Task<PartySummaryReport> PartySummaryAsync(PartyKind? kind, DateOnly from, DateOnly to, bool activeOnly, CancellationToken ct);

    /// <summary>One party's ledger statement — Already Built — the Customer
    /// Profile and Appointee Profile modal's "Account Summary" over a date
    /// window. NOT the D/C-convention population report
    /// (<see cref="PartyBalancesAsync"/>).
    /// <para>
    /// <paramref name="maxRows"/> caps the returned window at the most recent N
    /// entries (after the ascending sort, before the running-balance walk — so
    /// "most recent" is the true service order, not chunk/pager order); null
    /// leaves the uncapped ledger the
    /// existing reports path always saw, unchanged. Only <c>PartyDrilldown</c>'s
    /// Profile-modal path (its 50-row preview) ever passes a cap
    /// today; every other caller keeps null.
    /// </para>
    /// </summary>
    Task<PartyStatement> PartyStatementAsync(Guid partyId, DateOnly from, DateOnly to, CancellationToken ct, int? maxRows = null);

    // --- Statutory reports (operating & financial) ---

    /// <summary>Balance Sheet as at a date — every posted asset/liability/equity account's signed balance, grouped and totalled one level up.</summary>
    Task<BalanceSheetReport> BalanceSheetAsync(DateOnly asOf, CancellationToken ct);

    /// <summary>One account's own postings over a window — every posted line against <paramref name="accountId"/>, in ledger order and running-balanced from the account's own normal side. Requires an active, company-owned account; otherwise empty.</summary>
    Task<GeneralLedgerReport?> GeneralLedgerAsync(Guid accountId, DateOnly from, DateOnly to, CancellationToken ct);

    /// <summary>VAT (Output − Input) over a sales/purchase register window, with a per-rate split for a return.</summary>
    Task<VatReturnReport> VatReturnAsync(DateOnly from, DateOnly to, CancellationToken ct);

    /// <summary>Cash Flow over a window's cash/bank accounts — direct method, from the ledger's own postings; purchases net of the settling counter-account, else opening + inflows − outflows.</summary>
    Task<CashFlowReport> CashFlowAsync(DateOnly from, DateOnly to, CancellationToken ct);
}
