using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Branches;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Operations;
using BusinessPlatform.Domain.Parameters;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Seeds a new business (tenant) with the records every operation depends on: a chart of accounts,
/// a starting set of units, default tax codes, a branch and a default set of reference lookups.
/// </summary>
public sealed class BusinessProvisioningService : IBusinessProvisioningService
{
    private readonly AppDbContext _db;

    /// <summary>
    /// These are the setting keys under which the default base and secondary unit symbols are
    /// stored for a business.
    /// </summary>
    public const string DefaultBaseUnitKey = "catalog.defaultBaseUnit";
    public const string DefaultSecondaryUnitKey = "catalog.defaultSecondaryUnit";

    public BusinessProvisioningService(AppDbContext db) => _db = db;

    public async Task ProvisionAsync(Guid businessId, BusinessType type, CancellationToken ct)
    {
        // Provisioning is idempotent — re-running must not seed a second chart of accounts or set of
        // starting records. Ledger accounts are tenant-scoped (tenant key), so any row found for
        // this business means that seeding has already run. Checked against the global unfiltered
        // set because the tenant query filter is what hides them from the still-empty context.
        var alreadyProvisioned = await _db.Accounts.IgnoreQueryFilters()
            .AnyAsync(a => a.BusinessId == businessId, ct);
        // An early return skips every later step, including settings, lookups and the fiscal year.
        // A business whose accounts exist but whose other records do not will not be completed by
        // running this again.
        if (alreadyProvisioned) return;

        // Settings are only seeded when their key is not already present for this business.
        var existingKeys = (await _db.BusinessSettings.IgnoreQueryFilters()
                .Where(s => s.BusinessId == businessId)
                .Select(s => s.Key)
                .ToListAsync(ct))
            .ToHashSet();
        void SeedSetting(string key, string value)
        {
            // HashSet.Add returns false for a key that is already there. This skips keys stored
            // earlier for this business and also stops a second add of the same key within this
            // run from inserting a duplicate row.
            if (!existingKeys.Add(key)) return;
            _db.BusinessSettings.Add(new BusinessSetting { BusinessId = businessId, Key = key, Value = value });
        }

        // The chart is the universal base — identical for every business type.
        var specs = new[]
        {
            new AccountSpec("1000", "Cash in Hand", AccountType.Asset, NormalBalance.Debit, ControlAccountType.CashAndBank),
            new AccountSpec("1010", "Bank Account", AccountType.Asset, NormalBalance.Debit),
            new AccountSpec("1100", "Accounts Receivable", AccountType.Asset, NormalBalance.Debit, ControlAccountType.AccountsReceivable),
            new AccountSpec("1200", "Inventory", AccountType.Asset, NormalBalance.Debit, ControlAccountType.Inventory),
            new AccountSpec("1300", "Input VAT", AccountType.Asset, NormalBalance.Debit, ControlAccountType.InputTax),

            new AccountSpec("2000", "Accounts Payable", AccountType.Liability, NormalBalance.Credit, ControlAccountType.AccountsPayable),
            new AccountSpec("2100", "Output VAT Payable", AccountType.Liability, NormalBalance.Credit, ControlAccountType.OutputTax),

            // Fixed assets — gross book value, the offsetting accumulated-depreciation ledger, and
            // deferred recharge costs.
            new AccountSpec("1500", "Fixed Assets", AccountType.Asset, NormalBalance.Debit, ControlAccountType.FixedAsset),
            new AccountSpec("1590", "Accumulated Depreciation", AccountType.Asset, NormalBalance.Credit, ControlAccountType.AccumulatedDepreciation),
            new AccountSpec("1299", "Deferred Recharge Commission", AccountType.Asset, NormalBalance.Credit, ControlAccountType.DeferredRechargeCommission),

            new AccountSpec("2200", "Salary Payable", AccountType.Liability, NormalBalance.Credit),
            new AccountSpec("2210", "Commission Payable", AccountType.Liability, NormalBalance.Credit, ControlAccountType.CommissionPayable),
            new AccountSpec("2300", "Loans Payable", AccountType.Liability, NormalBalance.Credit, ControlAccountType.LoanPayable),

            new AccountSpec("3000", "Owner's Capital", AccountType.Equity, NormalBalance.Credit, ControlAccountType.OwnerCapital),
            new AccountSpec("3100", "Opening Balance Equity", AccountType.Equity, NormalBalance.Credit, ControlAccountType.OpeningBalanceEquity),
            new AccountSpec("3200", "Owner's Drawings", AccountType.Equity, NormalBalance.Debit, ControlAccountType.OwnerDrawings),

            new AccountSpec("4000", "Sales Revenue", AccountType.Income, NormalBalance.Credit, ControlAccountType.Sales),
            new AccountSpec("4100", "Sales Returns", AccountType.Income, NormalBalance.Debit),
            new AccountSpec("4900", "Other Income", AccountType.Income, NormalBalance.Credit),
            new AccountSpec("4910", "Other Charges Income", AccountType.Income, NormalBalance.Credit, ControlAccountType.ChargesIncome),
            new AccountSpec("4920", "Gain on Asset Disposal", AccountType.Income, NormalBalance.Credit, ControlAccountType.AssetDisposalGain),

            new AccountSpec("5000", "Cost of Goods Sold", AccountType.Expense, NormalBalance.Debit, ControlAccountType.Cogs),
            new AccountSpec("5100", "Inventory Shrinkage", AccountType.Expense, NormalBalance.Debit, ControlAccountType.Shrinkage),
            new AccountSpec("5110", "Damaged Goods", AccountType.Expense, NormalBalance.Debit, ControlAccountType.InventoryDamage),
            new AccountSpec("5120", "Stock Loss — Theft", AccountType.Expense, NormalBalance.Debit, ControlAccountType.InventoryTheft),
            new AccountSpec("5130", "Expired Stock", AccountType.Expense, NormalBalance.Debit, ControlAccountType.InventoryExpiry),
            new AccountSpec("6000", "General Expense", AccountType.Expense, NormalBalance.Debit),
            new AccountSpec("6100", "Rent Expense", AccountType.Expense, NormalBalance.Debit),
            new AccountSpec("6200", "Utilities Expense", AccountType.Expense, NormalBalance.Debit),
            new AccountSpec("6300", "Salary Expense", AccountType.Expense, NormalBalance.Debit),
            new AccountSpec("6310", "Commission Expense", AccountType.Expense, NormalBalance.Debit, ControlAccountType.CommissionExpense),
            new AccountSpec("6400", "Depreciation Expense", AccountType.Expense, NormalBalance.Debit, ControlAccountType.DepreciationExpense),
            new AccountSpec("6500", "Interest Expense", AccountType.Expense, NormalBalance.Debit, ControlAccountType.InterestExpense),
            new AccountSpec("6600", "Loss on Asset Disposal", AccountType.Expense, NormalBalance.Debit, ControlAccountType.AssetDisposalLoss),
            new AccountSpec("6900", "Rounding Difference", AccountType.Expense, NormalBalance.Debit, ControlAccountType.RoundOff),
        };

        var accountsByCode = new Dictionary<string, Account>();
        Account? cashControl = null;
        foreach (var spec in specs)
        {
            // Every seeded account is marked as a system account and is active from the start.
            var account = new Account
            {
                BusinessId = businessId,
                Code = spec.Code,
                Name = spec.Name,
                Type = spec.Type,
                NormalBalance = spec.Normal,
                IsControl = spec.Control != ControlAccountType.None,
                ControlType = spec.Control,
                IsSystem = true,
                IsActive = true,
            };
            _db.Accounts.Add(account);
            // Codes are unique in the chart, so this map lets later steps find an account by its
            // code, such as "6100" for the rent category.
            accountsByCode[spec.Code] = account;
            // Only the account flagged Cash is kept here. The cash drawer below is seeded only
            // when the chart contains such an account.
            if (spec.Control == ControlAccountType.CashAndBank) cashControl = account;
        }

        // Business-type defaults — the starting set of units and the default base/secondary unit.
        var unitProfile = UnitProfiles.Resolve(type);

        foreach (var spec in unitProfile.Units)
        {
            _db.Units.Add(new Unit
            {
                BusinessId = businessId,
                Name = spec.Name,
                Symbol = spec.Symbol,
                Kind = spec.Kind,
                IsActive = true,
            });
        }
        // The setting holds the unit's symbol, not an id, so the seeded unit symbols are what
        // these settings refer to.
        SeedSetting(DefaultBaseUnitKey, unitProfile.DefaultBase.Symbol);
        // Some profiles have no secondary unit. In that case no secondary-unit setting is written
        // at all, rather than an empty value.
        if (unitProfile.DefaultSecondary is { } convertedDefault)
            SeedSetting(DefaultSecondaryUnitKey, convertedDefault.Symbol);

        // Both codes compute tax as exclusive, so the rate is added on top of the price. The 0%
        // code adds nothing.
        _db.TaxCodes.Add(new TaxCode { BusinessId = businessId, Name = "VAT 15%", Rate = 15m, Computation = TaxComputation.Exclusive, IsActive = true });
        _db.TaxCodes.Add(new TaxCode { BusinessId = businessId, Name = "Exempt (0%)", Rate = 0m, Computation = TaxComputation.Exclusive, IsActive = true });

        // Only this branch and the store below are marked as defaults. Later branches have to be
        // created without the default flag for it to stay unique.
        var branch = new Branch { BusinessId = businessId, Name = "Main branch", Code = "MAIN", IsDefault = true, IsActive = true };
        _db.Branches.Add(branch);

        _db.Warehouses.Add(new Warehouse
        {
            BusinessId = businessId,
            BranchId = branch.Id,
            Name = "Main Store",
            Code = "MAIN",
            IsDefault = true,
            IsActive = true,
        });

        // Sales channels — the till is a channel; every business also gets the common online
        // channels seeded. The store channel is the system one.
        var channels = new (string Name, bool Online)[]
        {
            ("Store", false), ("Facebook", true), ("Instagram", true), ("WhatsApp", true), ("Website", true),
        };
        // Sort order follows the array order, 0 to 4, so Store comes first. Store is the only
        // channel that is not online, which is why only it is marked as a system channel.
        var channelSort = 0;
        foreach (var c in channels)
        {
            _db.SalesChannels.Add(new SalesChannel
            {
                BusinessId = businessId,
                Name = c.Name,
                IsOnline = c.Online,
                SortOrder = channelSort++,
                IsActive = true,
                IsSystem = !c.Online,
            });
        }
        // The default cash drawer — every business starts with one so direct cash sales and bare
        // receipts/payments have a till to gate against; more can be added per branch.
        if (cashControl is not null)
        {
            // The drawer posts to the cash control ledger account and belongs to the main branch.
            _db.FinancialAccounts.Add(new FinancialAccount
            {
                BusinessId = businessId,
                Name = "Cash Drawer",
                BranchId = branch.Id,
                Type = FinancialAccountType.Cash,
                LedgerAccountId = cashControl.Id,
                IsDefault = true,
                IsActive = true,
            });
        }

        // Walk-in sales require a customer, so every business gets one system walk-in party.
        _db.Parties.Add(new Party
        {
            BusinessId = businessId,
            Name = "Walk-in Customer",
            Kind = PartyKind.Customer,
            IsSystemWalkIn = true,
            IsActive = true,
        });

        // The general category is added for every type before the type's own list. The names are
        // not checked against each other, so a type list that repeats it yields two rows.
        _db.Categories.Add(new Category { BusinessId = businessId, Name = "General · সাধারণ", IsActive = true });
        foreach (var name in StarterProfiles.CategoriesFor(type))
            _db.Categories.Add(new Category { BusinessId = businessId, Name = name, IsActive = true });

        // Generic starter Cash Book categories — one per everyday expense/income bucket — mapped to
        // the closest seeded account; this type's own heads follow (below).
        _db.CashbookCategories.Add(new CashbookCategory { BusinessId = businessId, Name = "দোকান ভাড়া · Shop rent", Kind = CashbookKind.Expense, LedgerAccountId = accountsByCode["6100"].Id, IsActive = true });
        _db.CashbookCategories.Add(new CashbookCategory { BusinessId = businessId, Name = "বিদ্যুৎ-পানি-গ্যাস · Utilities", Kind = CashbookKind.Expense, LedgerAccountId = accountsByCode["6200"].Id, IsActive = true });

        // Each head's account code must be one of the chart codes above. The dictionary indexer
        // throws KeyNotFoundException for any other code, and nothing is saved.
        foreach (var (name, accountCode) in StarterProfiles.ExpenseHeadsFor(type))
        {
            _db.CashbookCategories.Add(new CashbookCategory
            {
                BusinessId = businessId,
                Name = name,
                Kind = CashbookKind.Expense,
                LedgerAccountId = accountsByCode[accountCode].Id,
                IsActive = true,
            });
        }

        // Default reference lookups (order-independent, distinct from the categories above) —
        // payment terms and customer groups are shared across every business type.
        foreach (var (type_, name, sort) in new (string Type, string Name, int Sort)[]
        {
            ("business-type", "Retail", 0),
            ("business-type", "Wholesale", 1),
            ("business-type", "Service", 2),
            ("business-type", "Manufacturing", 3),
            ("payment-term", "Cash", 0),
            ("payment-term", "Net 7", 1),
            ("payment-term", "Net 15", 2),
            ("payment-term", "Net 30", 3),
            ("customer-group", "Regular", 0),
            ("customer-group", "VIP", 1),
            ("customer-group", "Wholesale", 2),
        })
        {
            // Sort numbers restart at 0 for each lookup type, so ordering only has meaning within
            // one type.
            _db.Lookups.Add(new Lookup { BusinessId = businessId, Type = type_, Name = name, SortOrder = sort, IsActive = true });
        }

        // Business-type capabilities — a blueprint for which operations this business typically needs;
        // the owner can switch any of them on/off afterwards.
        var profile = BusinessTypeProfiles.Resolve(type);
        // If the business row is missing, capabilities are not stored, but the feature settings
        // below are still seeded from the profile. The fiscal year then falls back to a July
        // start.
        var business = await _db.Businesses.IgnoreQueryFilters().FirstOrDefaultAsync(b => b.Id == businessId, ct);
        if (business is not null)
        {
            business.Capabilities = profile.Capabilities;
        }

        // Feature switches seeded as tenant settings — the owner can flip any of them afterwards.
        if (profile.Capabilities.HasFlag(BusinessCapabilities.TracksVariants))
        {
            // Product variants are only switched on when the type's capabilities include Variants.
            SeedSetting("feature.productVariants", "true");
        }

        // Both settings are seeded together, so a wholesale-priced business starts with wholesale
        // prices and party-wise rates both enabled.
        if (profile.DefaultWholesalePrice)
        {
            // Wholesale-priced businesses start with wholesale prices and party-wise rates switched on.
            SeedSetting("feature.wholesalePrice", "true");
            SeedSetting("party.wiseRate", "true");
        }

        // Production-style business types start with production switched on. Any type not listed
        // here does not get the setting.
        if (type is BusinessType.RiceMill or BusinessType.Bakery
            or BusinessType.Furniture or BusinessType.Tailoring)
        {
            SeedSetting("feature.production", "true");
        }

        if (type == BusinessType.Distributor)
        {
            SeedSetting("consignment.enabled", "true");
        }

        if (type == BusinessType.ColdStorage)
        {
            SeedSetting("feature.coldStorage", "true");
        }

        // Service businesses start with the job card switched on — a newly set-up garage or
        // electronics shop is one screen short of taking its first job instead.
        if (type is BusinessType.AutoParts or BusinessType.RepairShop)
        {
            SeedSetting("feature.jobs", "true");
        }

        // A new business starts on invoice-only revenue recognition — the VAT
        // return / Output VAT / Input-VAT AP pipeline only runs when the owner switches this back on.
        SeedSetting("tax.enabled", "false");

        // Fiscal year are provisioned per business — the statutory label (FY 2025-26) and edge years
        // depend on each business's own start month, and the dashboard's "this year" range depends on
        // it too; a hardcoded Jan-Dec cover would be wrong the moment any other month is set.
        var fyStartMonth = business?.FiscalYearStartMonth is >= 1 and <= 12
            ? business.FiscalYearStartMonth
            : 7;
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        // The fiscal year containing today starts in the current calendar year once today's month
        // has reached the start month, otherwise in the previous year. For example, with a start
        // month of 7: on 2026-03-10 the year starts 2025-07-01, and on 2026-08-10 it starts
        // 2026-07-01. Today is taken in UTC, so near midnight it can differ from the business's
        // local date.
        var fyStartYear = today.Month >= fyStartMonth ? today.Year : today.Year - 1;
        var fyStart = new DateOnly(fyStartYear, fyStartMonth, 1);
        // The end date is the day before the next start. A July start gives 2025-07-01 to
        // 2026-06-30 and the name "FY 2025-26". A January start keeps both dates in one calendar
        // year, so it is named "FY 2026-26".
        var fyEnd = fyStart.AddYears(1).AddDays(-1);
        _db.FiscalYears.Add(new FiscalYear
        {
            BusinessId = businessId,
            Name = $"FY {fyStart.Year}-{fyEnd.Year % 100:D2}",
            StartDate = fyStart,
            EndDate = fyEnd,
        });

        // Everything added above goes to the database in one SaveChangesAsync call. If it is
        // cancelled or fails before this point, nothing from this run is stored.
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Control defaults to None, which gives IsControl = false for plain ledger accounts such as
    /// rent or general expense.
    /// </summary>
    private sealed record AccountSpec(string Code, string Name, AccountType Type, NormalBalance Normal, ControlAccountType Control = ControlAccountType.None);
}
