namespace BusinessPlatform.Application.Security;

/// <summary>
/// The platform's feature taxonomy — the single source of truth for entitlement keys. Every
/// sellable feature gets a key here. When a new feature ships, add it here and pick which
/// tiers include it in DefaultMatrix (moving a feature between tiers is also done from this matrix).
/// </summary>
public static class PlatformFeatures
{
    /// <summary>
    /// These constant values are the entitlement keys themselves, not just labels. DefaultMatrix
    /// and PermissionModulesByFeature are looked up case-insensitively, so "POS" and "pos" find the
    /// same entry. Changing the text of a value changes the key.
    /// </summary>
    public const string Pos = "pos";
    public const string Products = "products";
    public const string Inventory = "inventory";
    public const string Parties = "parties";
    public const string Purchases = "purchases";
    public const string Payments = "payments";
    public const string Expenses = "expenses";
    /// <summary>
    /// Income has no module of its own. It maps to the "expenses" permission module, so granting
    /// either Income or Expenses opens the same module.
    /// </summary>
    public const string Income = "income";
    /// <summary>
    /// SalesChannels maps to the same "sales" module as Pos. Among base-tier features, entitlement
    /// to either one lets a tier grant "sales".
    /// </summary>
    public const string SalesChannels = "sales_channels";
    public const string ReportsBasic = "reports_basic";
    public const string Services = "services";
    public const string Booking = "booking";
    public const string AgentServices = "agent_services";
    public const string RecurringBilling = "recurring_billing";
    public const string Barcode = "barcode";
    /// <summary>
    /// Transactions is one of the few features mapped to two modules, "sales" and "payments".
    /// Entitlement to it makes both grantable.
    /// </summary>
    public const string Transactions = "transactions";
    /// <summary>
    /// ImportData also spans two modules, "parties" and "catalog", because it imports both parties
    /// and items.
    /// </summary>
    public const string ImportData = "import_data";
    public const string FCommerce = "f_commerce";
    /// <summary>
    /// The All catalogue puts this in display group "core", but only ProSet includes it. The Group
    /// label never decides which tier owns a feature; DefaultMatrix alone does.
    /// </summary>
    public const string CourierApi = "courier_api";
    public const string Reminders = "reminders";
    public const string Sms = "sms";
    public const string SmsInstant = "sms_instant";
    /// <summary>Daily backup of the business data straight to a customer's own Google Drive (Starter+).</summary>
    public const string DriveBackup = "drive_backup";
    /// <summary>
    /// DesignStudio maps to "media", which is also in AlwaysGrantableModules. Its module can
    /// therefore be granted whether or not the tier includes this feature.
    /// </summary>
    public const string DesignStudio = "design_studio";
    public const string ContainerExchange = "container_exchange";
    public const string SalesCoupons = "sales_coupons";
    public const string EmiSales = "emi_sales";
    public const string CustomerLinks = "customer_links";
    public const string CashDrawers = "cash_drawers";
    public const string OnlineStore = "online_store";
    public const string Accounting = "accounting";
    public const string CapitalAssets = "capital_assets";
    public const string HrPayroll = "hr_payroll";
    public const string Attendance = "attendance";
    public const string MultiWarehouse = "multi_warehouse";
    /// <summary>
    /// Counters and Branches each map to a module of the same name, and only ProSet includes them.
    /// Starter and Growth therefore never reach those modules through a feature.
    /// </summary>
    public const string Counters = "counters";
    public const string ReportsFull = "reports_full";
    public const string PartyItemRate = "party_item_rate";
    public const string Branches = "branches";
    public const string Marketing = "marketing";
    public const string Ai = "ai";
    public const string Advanced = "advanced";

    /// <summary>ABAC policy control — per-role/user attribute rules layered on top of the entitlement
    /// + RBAC matrix. Route: policies.</summary>
    public const string Policies = "policies";

    /// <summary>Combo / bundle products — a product composed of several items sold at one bundle
    /// price, with no stock of its own (a "build to order" / kit). Stock is consumed for the
    /// components; sold through the normal POS / Service Sale like any other item. Pro tier.</summary>
    public const string Combo = "combo";

    /// <summary>Advanced barcode tooling — label-sheet / sticker print layouts (A4 sheets, roll
    /// labellers) and bulk print from a purchase / stock take, building on the base barcode feature.</summary>
    public const string BarcodeAdvanced = "barcode_advanced";

    /// <summary>Customer membership tiers + reward-points programme — points earned on every sale,
    /// redeemed as cash, and a tier (e.g. Gold/Silver) with its own discount %, auto-applied to that
    /// customer's sales. Pro tier.</summary>
    public const string Membership = "membership";

    /// <summary>Per-salesperson sales targets — set a target for a period (month / quarter), track
    /// progress as that user's in-store sales grow, with a hit / miss badge. Turns the "top
    /// salespeople" ranking into an actionable target-vs-actual. Pro tier.</summary>
    public const string SalesTargets = "sales_targets";

    /// <summary>AI-assisted profit target planning: read last month/year sales, expenses, services and
    /// liability data, then suggest realistic service targets with free-app, price-adjust, manual
    /// checklist and AI advice options.</summary>
    public const string ProfitPlanner = "profit_planner";

    /// <summary>Photo Studio — background-removal / compress / crop / AI-enhance for catalogue,
    /// storefront, restaurant-menu and ERP images. Pro tier.</summary>
    public const string PhotoStudio = "photo_studio";

    // ─── Report-level features ────────────────────────────────────────────
    // Every report below gets its OWN feature key (report_<name>) instead of being collapsed into the
    // coarse reports_basic / reports_full — so a tenant can be entitled to exactly the reports they
    // want (e.g. party statement + daybook but not trial balance) without changing the whole tier.
    public const string ReportPartyStatement = "report_party_statement";
    /// <summary>
    /// The ReportPartyStatement key just above, these keys and ReportPayroll make 47 report keys in
    /// all. Each one must also appear in exactly one of BasicReports, FinancialReports,
    /// ModuleReports or ProReports, or no tier will include it and AllReportKeys will not list it.
    /// </summary>
    public const string ReportDaybook = "report_daybook";
    public const string ReportDayEnd = "report_day_end";
    public const string ReportUserSummary = "report_user_summary";
    public const string ReportTrialBalance = "report_trial_balance";
    public const string ReportBalanceSheet = "report_balance_sheet";
    public const string ReportProfitLoss = "report_profit_loss";
    public const string ReportGeneralLedger = "report_general_ledger";
    public const string ReportCashFlow = "report_cash_flow";
    public const string ReportVatReturn = "report_vat_return";
    public const string ReportExpiry = "report_expiry";
    public const string ReportLots = "report_lots";
    public const string ReportProductPerformance = "report_product_performance";
    public const string ReportCategoryPerformance = "report_category_performance";
    public const string ReportSlowStock = "report_slow_stock";
    public const string ReportStockByLocation = "report_stock_by_location";
    public const string ReportPeakHours = "report_peak_hours";
    public const string ReportBranchPerformance = "report_branch_performance";
    public const string ReportCounterShifts = "report_counter_shifts";
    public const string ReportOnlineStore = "report_online_store";
    public const string ReportEmi = "report_emi";
    public const string ReportTopParties = "report_top_parties";
    public const string ReportReceivables = "report_receivables";
    public const string ReportStockSummary = "report_stock_summary";
    public const string ReportSales = "report_sales";
    public const string ReportPurchases = "report_purchases";
    public const string ReportSalesReturn = "report_sales_return";
    public const string ReportPurchaseReturn = "report_purchase_return";
    public const string ReportAllTransactions = "report_all_transactions";
    public const string ReportItemList = "report_item_list";
    public const string ReportIncomeExpense = "report_income_expense";
    public const string ReportExpenseCategories = "report_expense_categories";
    public const string ReportIncomeCategories = "report_income_categories";
    public const string ReportDiscount = "report_discount";
    public const string ReportTaxSales = "report_tax_sales";
    public const string ReportTaxPurchases = "report_tax_purchases";
    public const string ReportCashInHand = "report_cash_in_hand";
    public const string ReportBankStatement = "report_bank_statement";
    public const string ReportCommission = "report_commission";
    public const string ReportSalesPerformance = "report_sales_performance";
    public const string ReportWarranty = "report_warranty";
    public const string ReportSalesChannel = "report_sales_channel";
    public const string ReportAssets = "report_assets";
    public const string ReportLiabilities = "report_liabilities";
    public const string ReportLoyalty = "report_loyalty";
    public const string ReportAttendance = "report_attendance";
    public const string ReportPayroll = "report_payroll";

    /// <summary>Gated capabilities the shell exposes to the permission catalogue (key + display + group).</summary>
    public static readonly IReadOnlyList<FeatureSpec> All =
    [
        new(Pos, "Point of Sale", "core"),
        new(Products, "Products & Items", "core"),
        new(Inventory, "Inventory", "core"),
        new(Parties, "Parties / CRM", "core"),
        new(Purchases, "Purchases", "core"),
        new(Payments, "Payments", "core"),
        new(Expenses, "Expenses", "core"),
        new(Income, "Income", "core"),
        new(SalesChannels, "Sales channels (online vs in-store)", "core"),
        new(ReportsBasic, "Basic reports", "core"),
        new(Services, "Services (providers, commission, appointments)", "core"),
        new(Booking, "Booking (rooms / seats / packages)", "core"),
        new(AgentServices, "Agent banking / recharge / bills", "core"),
        new(RecurringBilling, "Recurring billing (subscriptions)", "core"),
        new(Barcode, "Barcodes (generate, scan, print)", "core"),
        new(Transactions, "All transactions feed", "core"),
        new(ImportData, "Bulk import (parties + items)", "core"),
        new(FCommerce, "F-Commerce (courier import + delivery analytics)", "core"),
        new(CourierApi, "Courier booking (Steadfast, Pathao, RedX) + fraud check", "core"),
        new(Reminders, "Reminders (due, stock, loan + custom)", "core"),
        new(Sms, "Customer SMS (balance, composer, campaigns)", "core"),
        new(SmsInstant, "Instant SMS on sale, booking and payment", "core"),
        new(DriveBackup, "Daily backup to Google Drive", "core"),
        new(DesignStudio, "Design Studio (social posts + visiting cards)", "core"),
        new(ContainerExchange, "Returnable containers (cylinder / jar / crate exchange)", "core"),
        new(CustomerLinks, "Customer links (online bill, due & warranty check)", "core"),
        new(CashDrawers, "A cash drawer for each person", "core"),
        new(OnlineStore, "Online store (product page + customer orders)", "pro"),
        new(BarcodeAdvanced, "Advanced barcodes (bulk + label sheets)", "core"),
        new(SalesCoupons, "Sales coupons (discount codes)", "pro"),
        new(EmiSales, "EMI (instalment) selling", "pro"),
        new(Accounting, "Accounting (COA + journals)", "growth"),
        new(CapitalAssets, "Capital, loans & fixed assets", "growth"),
        new(HrPayroll, "HR & Payroll", "growth"),
        new(Attendance, "Attendance & leave", "growth"),
        new(MultiWarehouse, "Multi-warehouse", "growth"),
        new(Counters, "Counters & cashier shifts", "pro"),
        new(ReportsFull, "Full financial reports", "growth"),
        new(PartyItemRate, "Party-wise item rates", "growth"),
        new(Branches, "Multiple branches", "pro"),
        new(Marketing, "Marketing & campaigns", "pro"),
        new(Ai, "AI features", "pro"),
        new(Advanced, "Advanced / priority", "pro"),

        new(Policies, "Access policies (ABAC)", "pro"),
        new(Combo, "Combo / bundle products", "pro"),
        new(Membership, "Membership & reward points", "pro"),
        new(SalesTargets, "Sales targets (per-salesperson)", "pro"),
        new(ProfitPlanner, "Profit target planner", "growth"),
        new(PhotoStudio, "Photo Studio (AI background removal, compress, crop)", "pro"),

        new(ReportPartyStatement, "Report: Party statement", "reports"),
        new(ReportDaybook, "Report: Daybook", "reports"),
        new(ReportDayEnd, "Report: Day-end & period summary", "reports"),
        new(ReportUserSummary, "Report: Summary by user (billed by)", "reports"),
        new(ReportTrialBalance, "Report: Trial balance", "reports"),
        new(ReportBalanceSheet, "Report: Balance sheet", "reports"),
        new(ReportProfitLoss, "Report: Profit & loss", "reports"),
        new(ReportGeneralLedger, "Report: General ledger", "reports"),
        new(ReportCashFlow, "Report: Cash flow", "reports"),
        new(ReportVatReturn, "Report: VAT return", "reports"),
        new(ReportExpiry, "Report: Expiry & near-expiry", "reports"),
        new(ReportLots, "Report: Lot profit (each purchase as a lot)", "reports"),
        new(ReportProductPerformance, "Report: Product performance", "reports"),
        new(ReportCategoryPerformance, "Report: Category performance", "reports"),
        new(ReportSlowStock, "Report: Slow-moving & dead stock", "reports"),
        new(ReportStockByLocation, "Report: Stock by branch & warehouse", "reports"),
        new(ReportPeakHours, "Report: Busy hours & days", "reports"),
        new(ReportBranchPerformance, "Report: Branch performance", "reports"),
        new(ReportCounterShifts, "Report: Counters & shifts", "reports"),
        new(ReportOnlineStore, "Report: Online store", "reports"),
        new(ReportEmi, "Report: EMI sales & collections", "reports"),
        new(ReportTopParties, "Report: Top customers & suppliers", "reports"),
        new(ReportReceivables, "Report: Receive / give money", "reports"),
        new(ReportStockSummary, "Report: Stock on hand & value", "reports"),
        new(ReportSales, "Report: Sales register", "reports"),
        new(ReportPurchases, "Report: Purchase register", "reports"),
        new(ReportSalesReturn, "Report: Sales returns", "reports"),
        new(ReportPurchaseReturn, "Report: Purchase returns", "reports"),
        new(ReportAllTransactions, "Report: All transactions", "reports"),
        new(ReportItemList, "Report: Item list / price list", "reports"),
        new(ReportIncomeExpense, "Report: Income & expense", "reports"),
        new(ReportExpenseCategories, "Report: Expense by category", "reports"),
        new(ReportIncomeCategories, "Report: Income by category", "reports"),
        new(ReportDiscount, "Report: Discount given", "reports"),
        new(ReportTaxSales, "Report: Tax on sales", "reports"),
        new(ReportTaxPurchases, "Report: Tax on purchases", "reports"),
        new(ReportCashInHand, "Report: Cash in hand", "reports"),
        new(ReportBankStatement, "Report: Bank statement", "reports"),
        new(ReportCommission, "Report: Service commission", "reports"),
        new(ReportSalesPerformance, "Report: Salesperson performance & targets", "reports"),
        new(ReportWarranty, "Report: Warranty register", "reports"),
        new(ReportSalesChannel, "Report: Sales by channel", "reports"),
        new(ReportAssets, "Report: Assets schedule", "reports"),
        new(ReportLiabilities, "Report: Liabilities & equity", "reports"),
        new(ReportLoyalty, "Report: Loyalty / reward points", "reports"),
        new(ReportAttendance, "Report: Attendance & leave", "reports"),
        new(ReportPayroll, "Report: Payroll & salary cost", "reports"),
    ];

    // The per-tier key sets, grouped so each report (or module) is added to a tier in one or two
    // places instead of being spelled out three times across Starter/Growth/Pro.
    private static readonly string[] BasicReports =
    [
        ReportPartyStatement, ReportDaybook, ReportDayEnd, ReportUserSummary, ReportExpiry, ReportLots,
        ReportProductPerformance, ReportCategoryPerformance, ReportTopParties, ReportReceivables,
        ReportStockSummary, ReportSales, ReportPurchases, ReportSalesReturn, ReportPurchaseReturn,
        ReportAllTransactions, ReportItemList, ReportIncomeExpense, ReportExpenseCategories,
        ReportIncomeCategories, ReportDiscount, ReportCashInHand, ReportBankStatement, ReportCommission,
        ReportWarranty, ReportSalesChannel, ReportSlowStock, ReportPeakHours, ReportStockByLocation,
    ];
    /// <summary>
    /// FinancialReports is also concatenated into GrowthSet. Editing it changes both the growth
    /// tier and the pro/enterprise tier, not just a report list.
    /// </summary>
    public static readonly string[] FinancialReports =
    [ReportTrialBalance, ReportBalanceSheet, ReportProfitLoss, ReportGeneralLedger, ReportCashFlow,
        ReportVatReturn, ReportTaxSales, ReportTaxPurchases, ReportAssets, ReportLiabilities];
    /// <summary>
    /// These two reports go with the HR modules. GrowthSet adds them alongside HrPayroll and
    /// Attendance rather than putting them in the base set.
    /// </summary>
    private static readonly string[] ModuleReports = [ReportAttendance, ReportPayroll];
    /// <summary>
    /// Every key here also appears inline in ProSet, and ProReports itself is used only to build
    /// AllReportKeys. A new Pro report must be added in both places: here so AllReportKeys lists
    /// it, and in ProSet so a tier includes it.
    /// </summary>
    private static readonly string[] ProReports =
    [ReportLoyalty, ReportSalesPerformance, ReportBranchPerformance,
     ReportCounterShifts, ReportOnlineStore, ReportEmi];

    /// <summary>Every report key (report_*).</summary>
    public static readonly string[] AllReportKeys = [.. BasicReports, .. FinancialReports, .. ModuleReports, .. ProReports];

    /// <summary>
    /// Static readonly fields initialise in textual order. BasicReports must stay declared above
    /// this line; otherwise it is still null when Concat runs, and the type fails to initialise.
    /// The same applies to GrowthSet with FinancialReports and ModuleReports, and to AllReportKeys
    /// with all four report arrays. BaseSet holds 27 feature keys plus 29 basic reports, so 56
    /// keys.
    /// </summary>
    private static readonly string[] BaseSet = new[]
    {
        Pos, Products, Inventory, Parties, Purchases, Payments, Expenses, Income, SalesChannels, ReportsBasic,
        Services, Booking, AgentServices, RecurringBilling, Barcode, Transactions, ImportData, FCommerce, Reminders, Sms,
        SmsInstant, DriveBackup, DesignStudio, ContainerExchange, CustomerLinks, CashDrawers, BarcodeAdvanced,
    }.Concat(BasicReports).ToArray();

    /// <summary>
    /// GrowthSet is only the increment over BaseSet: 8 features, 10 financial reports and 2 module
    /// reports, so 20 keys. DefaultMatrix concatenates the sets cumulatively. That gives growth 56
    /// + 20 = 76 keys and pro/enterprise 76 + 20 (ProSet) = 96. A key listed in more than one set
    /// would appear twice in a tier array, because Concat does not remove duplicates.
    /// </summary>
    private static readonly string[] GrowthSet = new[]
    {
        Accounting, CapitalAssets, HrPayroll, Attendance, MultiWarehouse, ReportsFull, PartyItemRate, ProfitPlanner,
    }.Concat(FinancialReports).Concat(ModuleReports).ToArray();

    // Pro = everything above PLUS these.
    private static readonly string[] ProSet =
    {
        Branches, Counters, Marketing, Ai, Advanced, Policies, Combo, Membership, PhotoStudio, SalesTargets, ReportLoyalty, ReportSalesPerformance,
        SalesCoupons, OnlineStore, CourierApi, EmiSales,
        ReportBranchPerformance, ReportCounterShifts, ReportOnlineStore, ReportEmi,
    };

    /// <summary>The default tier → entitlement mapping. This is the one place a tier's feature set is
    /// defined. "enterprise" maps to the same set as "pro" (the two are commonly interchanged).</summary>
    public static readonly IReadOnlyDictionary<string, string[]> DefaultMatrix =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["starter"] = BaseSet,
            ["growth"] = BaseSet.Concat(GrowthSet).ToArray(),
            ["pro"] = BaseSet.Concat(GrowthSet).Concat(ProSet).ToArray(),
            ["enterprise"] = BaseSet.Concat(GrowthSet).Concat(ProSet).ToArray(),
        };

    /// <summary>
    /// AllKeys follows the order of All and is declared after it, so All is already populated when
    /// this runs. AllKeys covers catalogue entries only. A key that appears in a tier set but not
    /// in All is missing here.
    /// </summary>
    public static readonly string[] AllKeys = All.Select(f => f.Key).ToArray();

    /// <summary>The mechanical bridge that lets a tier's entitlement actually turn into usable
    /// permissions. For each feature, the platform MODULES (coarse per-module groups like "sales",
    /// "catalog", "payments") whose Owner permissions a tier can grant, as long as that tier is
    /// entitled to the feature.</summary>
    public static readonly IReadOnlyDictionary<string, string[]> PermissionModulesByFeature =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            [Pos] = new[] { "sales" },
            [Counters] = new[] { "counters" },
            [Branches] = new[] { "branches" },
            [Products] = new[] { "catalog" },
            [Inventory] = new[] { "inventory" },
            [Parties] = new[] { "parties" },
            [Purchases] = new[] { "purchases" },
            [Payments] = new[] { "payments" },
            [Expenses] = new[] { "expenses" },
            [Income] = new[] { "expenses" },
            [Services] = new[] { "services" },
            [Booking] = new[] { "booking" },
            [AgentServices] = new[] { "agent" },
            [RecurringBilling] = new[] { "recurring" },
            [ReportsBasic] = new[] { "reports" },
            [ReportsFull] = new[] { "reports" },
            [ReportPartyStatement] = new[] { "reports" },
            [ReportDaybook] = new[] { "reports" },
            [ReportDayEnd] = new[] { "reports" },
            [ReportUserSummary] = new[] { "reports" },
            [ReportTrialBalance] = new[] { "reports" },
            [ReportBalanceSheet] = new[] { "reports" },
            [ReportProfitLoss] = new[] { "reports" },
            [ReportGeneralLedger] = new[] { "reports" },
            [ReportCashFlow] = new[] { "reports" },
            [ReportVatReturn] = new[] { "reports" },
            [ReportExpiry] = new[] { "reports" },
            [ReportLots] = new[] { "reports" },
            [ReportProductPerformance] = new[] { "reports" },
            [ReportTopParties] = new[] { "reports" },
            [ReportReceivables] = new[] { "reports" },
            [ReportStockSummary] = new[] { "reports" },
            [ReportSales] = new[] { "reports" },
            [ReportPurchases] = new[] { "reports" },
            [ReportSalesReturn] = new[] { "reports" },
            [ReportPurchaseReturn] = new[] { "reports" },
            [ReportAllTransactions] = new[] { "reports" },
            [ReportItemList] = new[] { "reports" },
            [ReportIncomeExpense] = new[] { "reports" },
            [ReportExpenseCategories] = new[] { "reports" },
            [ReportIncomeCategories] = new[] { "reports" },
            [ReportDiscount] = new[] { "reports" },
            [ReportTaxSales] = new[] { "reports" },
            [ReportTaxPurchases] = new[] { "reports" },
            [ReportCashInHand] = new[] { "reports" },
            [ReportBankStatement] = new[] { "reports" },
            [ReportCommission] = new[] { "reports" },
            [ReportWarranty] = new[] { "reports" },
            [ReportSalesChannel] = new[] { "reports" },
            [ReportAssets] = new[] { "reports" },
            [ReportLiabilities] = new[] { "reports" },
            [ReportLoyalty] = new[] { "reports" },
            [ReportSalesPerformance] = new[] { "reports" },
            [SalesChannels] = new[] { "sales" },
            [SalesCoupons] = new[] { "sales" },
            [Transactions] = new[] { "sales", "payments" },
            [ImportData] = new[] { "parties", "catalog" },
            [FCommerce] = new[] { "sales" },
            [CourierApi] = new[] { "sales" },
            [EmiSales] = new[] { "sales" },
            [Barcode] = new[] { "catalog" },
            [BarcodeAdvanced] = new[] { "catalog" },
            [Accounting] = new[] { "accounting" },
            [CapitalAssets] = new[] { "accounting" },
            [HrPayroll] = new[] { "hr" },
            [Attendance] = new[] { "hr" },
            [ReportAttendance] = new[] { "reports" },
            [ReportPayroll] = new[] { "reports" },
            [Marketing] = new[] { "notifications" },
            [Sms] = new[] { "notifications" },
            [Combo] = new[] { "catalog" },
            [DesignStudio] = new[] { "media" },
            [PhotoStudio] = new[] { "media" },
        };

    /// <summary>Modules that are NOT tier-dependent — always grantable, even when no specific
    /// entitlement is attached.</summary>
    public static readonly string[] AlwaysGrantableModules = ["settings", "media", "team"];

    /// <summary>
    /// "billing" is kept out of AlwaysGrantableModules, and no entry in PermissionModulesByFeature
    /// names it. So no tier entitlement in this file can make it grantable.
    /// </summary>
    public static readonly string[] OperatorOnlyModules = ["billing"];

    /// <summary>
    /// Key is the entitlement string, Display is the label shown in the permission catalogue, and
    /// Group is a display grouping ("core", "growth", "pro", "reports"). Group is not consulted
    /// when tier sets are built.
    /// </summary>
    public sealed record FeatureSpec(string Key, string Display, string Group);
}
