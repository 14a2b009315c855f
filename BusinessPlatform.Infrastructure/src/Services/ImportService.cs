/*
 * Imports spreadsheet rows of three kinds: parties, products with their variants and opening
 * stock, and combos built from products that already exist. Each entry point refuses empty or
 * oversized input, loads existing names once, and checks rows in a fixed order. Most problems
 * become per-row errors instead of failing the whole call; a failed opening-journal post is the
 * exception and ends the party import. Party and item imports run their core through
 * UnitOfWork.InTransactionAsync. Categories, units, brands and warehouses are loaded into
 * lower-cased dictionaries, and the Resolve methods add to those dictionaries when they create a
 * missing master, so later rows in the same batch reuse it.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Import;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Parties;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Bulk import of parties, items and combos. Rows become data through the
/// same services a person uses — products via <see cref="IProductService"/>,
/// stock via <see cref="IInventoryAdjustmentService"/>, opening balances via
/// <see cref="IJournalService"/>.
/// </summary>
public sealed class ImportService : IImportService
{
    /// <summary>
    /// Rows per call.
    /// </summary>
    private const int MaxRows = 500;

    /// <summary>
    /// _db serves lookups and duplicate checks, and parties are added to it directly; products,
    /// masters, combos, stock adjustments and journals go through the injected services. _user and
    /// _permissions are used only for the credit-limit rights check.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly IProductService _products;
    private readonly ICatalogService _catalog;
    private readonly IJournalService _journal;
    private readonly IInventoryAdjustmentService _adjustments;
    private readonly IComboService _combos;
    private readonly ICurrentUser _user;
    private readonly IUserPermissions _permissions;

    /// <summary>
    /// Fallback names for a blank Category or Unit cell; a combo always takes DefaultUnit.
    /// </summary>
    private const string DefaultCategory = "General";
    private const string DefaultUnit = "Pcs";

    public ImportService(AppDbContext db, IProductService products, ICatalogService catalog,
        IJournalService journal, IInventoryAdjustmentService adjustments, IComboService combos,
        ICurrentUser user, IUserPermissions permissions)
    {
        _db = db;
        _products = products;
        _catalog = catalog;
        _journal = journal;
        _adjustments = adjustments;
        _combos = combos;
        _user = user;
        _permissions = permissions;
    }

    /// <summary>
    /// Runs the core through UnitOfWork.InTransactionAsync with the same context, and passes the
    /// wrapper's token on to the core.
    /// </summary>
    public Task<Result<ImportResult>> ImportPartiesAsync(IReadOnlyList<ImportPartyRow> rows, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, token => ImportPartiesCoreAsync(rows, token), ct);

    /// <summary>
    /// One atomic batch. A row the user fixes and re-imports can never create
    /// a party twice, because the existing name/phone is seen by the lookup.
    /// </summary>
    private async Task<Result<ImportResult>> ImportPartiesCoreAsync(IReadOnlyList<ImportPartyRow> rows, CancellationToken ct)
    {
        // Empty or oversized input is refused before any query, so nothing is looked up or
        // written.
        if (rows is null || rows.Count == 0) return Error.Validation("Nothing to import.");
        if (rows.Count > MaxRows) return Error.Validation($"Import at most {MaxRows} rows per batch.");

        // Keys for the single lookup query: trimmed, lower-cased names, and phones in two forms,
        // raw trimmed and after PartyPhone.Normalize. OfType drops phones that normalize to null.
        var names = rows.Where(r => !string.IsNullOrWhiteSpace(r.Name))
                        .Select(r => r.Name.Trim().ToLowerInvariant()).Distinct().ToList();
        var phones = rows.Where(r => !string.IsNullOrWhiteSpace(r.Phone))
                         .Select(r => r.Phone.Trim()).Distinct().ToList();
        var normalizedPhones = phones.Select(PartyPhone.Normalize).OfType<string>().Distinct().ToList();

        // Load once rather than once per row.
        var existing = await _db.Parties.AsNoTracking()
            .Where(p => names.Contains(p.Name.ToLower())
                || (p.Phone != null && phones.Contains(p.Phone))
                || (p.PhoneNormalized != null && normalizedPhones.Contains(p.PhoneNormalized)))
            .Select(p => new { p.Name, p.Phone, p.PhoneNormalized })
            .ToListAsync(ct);

        // Seeds for the row loop. Raw and normalized phones share one set, so a row is caught
        // whether its phone matches a stored Phone or a stored PhoneNormalized.
        var existingNames = existing.Select(p => p.Name.ToLowerInvariant()).ToHashSet();
        var existingPhones = existing.SelectMany(p => new[] { p.Phone, p.PhoneNormalized }).OfType<string>().ToHashSet();

        var errors = new List<ImportRowError>();
        var prepared = new List<Party>();

        // Decided once for the whole batch: whether this user may set the
        // first credit limit, or raise one already set. Looked up at most
        // once, and only if a row actually asks for it.
        bool? canSetCreditLimit = null;

        // Checks run in a fixed order. The first failure records exactly one error and skips the
        // row, which is why the failed count returned below equals errors.Count. Row numbers are
        // 1-based positions in the input list.
        for (var i = 0; i < rows.Count; i++)
        {
            var number = i + 1;
            var row = rows[i];

            var name = row.Name?.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                errors.Add(new ImportRowError(number, "Name is required."));
                continue;
            }

            // A blank or missing type defaults to Customer; see ParsePartyKind.
            var kind = ParsePartyKind(row.Type);
            if (kind is null)
            {
                errors.Add(new ImportRowError(number, $"Unknown type '{row.Type}'. Use customer, supplier or both."));
                continue;
            }

            var phone = string.IsNullOrWhiteSpace(row.Phone) ? null : row.Phone.Trim();
            var nameKey = name.ToLowerInvariant();

            // Name matching ignores case, so 'ali traders' in the sheet collides with a stored
            // 'Ali Traders'.
            if (existingNames.Contains(nameKey))
            {
                errors.Add(new ImportRowError(number, $"A party named '{name}' already exists."));
                continue;
            }

            var normalized = PartyPhone.Normalize(phone);
            // A match on either form of the row's phone counts as a duplicate. A row without a
            // phone skips this check.
            if (phone is not null && (existingPhones.Contains(phone)
                || (normalized is not null && existingPhones.Contains(normalized))))
            {
                errors.Add(new ImportRowError(number, $"A party with phone '{phone}' already exists."));
                continue;
            }

            // Null does not match 'is < 0', so a blank credit limit or payment term passes. Only
            // an explicit negative is rejected.
            if (row.CreditLimit is < 0)
            {
                errors.Add(new ImportRowError(number, "Credit limit cannot be negative."));
                continue;
            }

            if (row.PaymentTermDays is < 0)
            {
                errors.Add(new ImportRowError(number, "Payment term days cannot be negative."));
                continue;
            }

            // A new customer carries no limit, so any value at all is an
            // assignment — the rights check applies like everywhere else.
            if (CreditLimitRights.IsRaise(old: null, @new: row.CreditLimit))
            {
                // ??= caches the first answer, including false, so the rights query runs at most
                // once per batch and every later row that asks for a limit reuses it.
                canSetCreditLimit ??= await CreditLimitRights.CanSetAsync(_db, _user, _permissions, ct);
                if (canSetCreditLimit != true)
                {
                    errors.Add(new ImportRowError(number,
                        "Only the owner or someone with credit-limit rights can set or raise a customer's credit limit."));
                    continue;
                }
            }

            // Only an accepted row reserves its name and phones, so a later row in the same batch
            // that repeats them is rejected as already existing. For example, if rows 3 and 7 are
            // both named 'Ali Traders', row 3 imports and row 7 is reported.
            existingNames.Add(nameKey);
            if (phone is not null) existingPhones.Add(phone);
            if (normalized is not null) existingPhones.Add(normalized);

            // A blank opening balance becomes 0, and the running Balance starts at the same
            // figure.
            var opening = row.OpeningBalance ?? 0m;
            prepared.Add(new Party
            {
                Name = name,
                Kind = kind.Value,
                Phone = phone,
                PhoneNormalized = normalized,
                WhatsApp = Clean(row.WhatsApp),
                Email = Clean(row.Email),
                AddressLine = Clean(row.Address),
                City = Clean(row.City),
                TaxId = Clean(row.TaxId),
                CreditLimit = row.CreditLimit,
                PaymentTermDays = row.PaymentTermDays,
                OpeningBalance = opening,
                Balance = opening,
                IsActive = true,
            });
        }

        if (prepared.Count > 0)
        {
            // Parties are added to the context first, and SaveChanges runs only once, after every
            // opening journal has posted.
            _db.Parties.AddRange(prepared);

            // One day for the whole batch.
            var (today, _) = await BusinessClock.TodayAsync(_db, ct);

            foreach (var party in prepared)
            {
                // The first failed posting returns its error at once and abandons the rest of the
                // batch instead of reporting it per row; SaveChanges is then never reached.
                var posted = await PartyOpeningJournal.PostAsync(_journal, party, today, ct);
                if (posted.IsFailure) return posted.Error;
            }

            await _db.SaveChangesAsync(ct);
        }

        // The last argument is 0 here; only the item import counts uncosted stock lines.
        return Result.Success(new ImportResult(prepared.Count, errors.Count, errors, 0));
    }

    /// <summary>
    /// Trims and lower-cases the type. Null, blank and 'customer' give Customer; 'supplier' and
    /// 'vendor' give Vendor; 'both' gives Both. Anything else gives null, and the caller reports
    /// the row.
    /// </summary>
    private static PartyKind? ParsePartyKind(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        null or "" or "customer" => PartyKind.Customer,
        "supplier" or "vendor" => PartyKind.Vendor,
        "both" => PartyKind.Both,
        _ => null,
    };

    /// <summary>
    /// Turns blank optional text into null and trims everything else.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// The normalisation used by the item and combo imports and by every master map: trimmed and
    /// lower-cased invariantly, so ' Soap ' and 'SOAP' share the key 'soap'.
    /// </summary>
    private static string Key(string name) => name.Trim().ToLowerInvariant();

    /// <summary>
    /// Parses "Colour: Red, Size: M" into JSON. Null on anything unexpected —
    /// the user can still add it free-text in the app afterwards; silent
    /// garbage would be worse than none.
    /// </summary>
    internal static string? VariantAttributes(string variant)
    {
        // Traced: 'Colour: Red, Size: M' splits on ', ' into 'Colour: Red' and 'Size: M', which
        // gives {"Colour":"Red","Size":"M"}. Keys compare case-insensitively, so 'Size: M, size:
        // L' counts as a duplicate key and returns null.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in variant.Split(", ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The separator is a colon followed by a space. 'Colour:Red' has none and returns
            // null, and so does a part that starts with ': '. Entries are already trimmed, so a
            // trailing 'Colour:' also fails.
            var separator = part.IndexOf(": ", StringComparison.Ordinal);
            if (separator <= 0 || separator + 2 >= part.Length) return null;

            var key = part[..separator].Trim();
            var value = part[(separator + 2)..].Trim();
            if (key.Length == 0 || value.Length == 0 || !map.TryAdd(key, value)) return null;
        }

        return map.Count == 0 ? null : JsonSerializer.Serialize(map, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    /// <summary>
    /// Loads categories keyed by lower-cased name, first one winning.
    /// </summary>
    private async Task<Dictionary<string, Guid>> LoadCategoryMapAsync(CancellationToken ct)
        => (await _catalog.ListCategoriesAsync(ct))
            .GroupBy(c => Key(c.Name))
            .ToDictionary(g => g.Key, g => g.First().Id);

    /// <summary>
    /// Name and symbol are both added with TryAdd, so when two units share a key, the unit listed
    /// first keeps it. A unit whose name equals its symbol adds only one entry.
    /// </summary>
    private async Task<Dictionary<string, Guid>> LoadUnitMapAsync(CancellationToken ct)
    {
        // Keyed by both name and symbol: a workbook's "Unit" column takes
        // either.
        var map = new Dictionary<string, Guid>(StringComparer.Ordinal);
        foreach (var unit in await _catalog.ListUnitsAsync(ct))
        {
            map.TryAdd(Key(unit.Name), unit.Id);
            map.TryAdd(Key(unit.Symbol), unit.Id);
        }

        return map;
    }

    /// <summary>
    /// Names in run order, de-duplicated, excluding what already exists.
    /// </summary>
    private static List<string> MissingNames(
        IReadOnlyList<ImportItemRow> rows, Func<ImportItemRow, string?> pick, string fallback, Dictionary<string, Guid> map)
    {
        // The HashSet removes duplicate keys while order keeps the first spelling seen. Traced
        // with fallback 'General' and an empty map: categories 'Soap', 'soap ' and blank give
        // ['Soap', 'General']. Rows without a Name are skipped, matching the rows the item import
        // rejects first.
        var missing = new HashSet<string>(StringComparer.Ordinal);
        var order = new List<string>();
        foreach (var row in rows)
        {
            if (string.IsNullOrWhiteSpace(row.Name)) continue;

            var raw = pick(row);
            var name = string.IsNullOrWhiteSpace(raw) ? fallback : raw.Trim();
            var key = Key(name);
            if (map.ContainsKey(key) || !missing.Add(key)) continue;

            order.Add(name);
        }

        return order;
    }

    /// <summary>
    /// Reads the same maps the import uses and reports what createMissingMasters would have to
    /// create; nothing is written.
    /// </summary>
    public async Task<Result<ImportItemsPreview>> PreviewItemsAsync(IReadOnlyList<ImportItemRow> rows, CancellationToken ct)
    {
        if (rows is null || rows.Count == 0) return Error.Validation("Nothing to import.");
        if (rows.Count > MaxRows) return Error.Validation($"Import at most {MaxRows} rows per batch.");

        var categories = await LoadCategoryMapAsync(ct);
        var units = await LoadUnitMapAsync(ct);
        var brands = await LoadBrandMapAsync(ct);

        var missingUnits = MissingNames(rows, r => r.Unit, DefaultUnit, units);
        // Sub-unit names join the unit list, skipping names already there in any case. Rows
        // without a sub-unit are filtered out first, so the Pcs fallback never adds a unit for
        // them.
        foreach (var sub in MissingNames(
            rows.Where(r => !string.IsNullOrWhiteSpace(r.SubUnit)).ToList(),
            r => r.SubUnit, DefaultUnit, units))
        {
            if (!missingUnits.Contains(sub, StringComparer.OrdinalIgnoreCase)) missingUnits.Add(sub);
        }

        // Brands are filtered to rows that name one, so the empty fallback is never used.
        return Result.Success(new ImportItemsPreview(
            MissingNames(rows, r => r.Category, DefaultCategory, categories),
            missingUnits,
            MissingNames(rows.Where(r => !string.IsNullOrWhiteSpace(r.Brand)).ToList(), r => r.Brand, "", brands)));
    }

    private async Task<Dictionary<string, Guid>> LoadWarehouseMapAsync(CancellationToken ct)
    {
        // Keyed by name and code — a workbook may name a warehouse either
        // way. Inactive ones are skipped: receiving stock into a closed
        // warehouse is a mistake, not something we honour.
        var warehouses = await _db.Warehouses.AsNoTracking()
            .Where(w => w.IsActive)
            .OrderByDescending(w => w.IsDefault).ThenBy(w => w.Name)
            .Select(w => new { w.Id, w.Name, w.Code, w.BranchId })
            .ToListAsync(ct);

        // The ordering puts default warehouses first and then sorts by name, so with TryAdd a
        // shared key goes to the default warehouse. Warehouse names and codes are mapped before
        // any branch, so a branch whose name matches a warehouse key never overrides it.
        var map = new Dictionary<string, Guid>(StringComparer.Ordinal);
        foreach (var w in warehouses)
        {
            map.TryAdd(Key(w.Name), w.Id);
            map.TryAdd(Key(w.Code), w.Id);
        }

        var branches = await _db.Branches.AsNoTracking()
            .Select(b => new { b.Id, b.Name, b.Code }).ToListAsync(ct);
        foreach (var b in branches)
        {
            // A stock location ON its branch, if it has one — so a row naming
            // a branch lands in that branch's stock, which is what it means.
            var on = warehouses.FirstOrDefault(w => w.BranchId == b.Id);
            if (on is null) continue;

            map.TryAdd(Key(b.Name), on.Id);
            map.TryAdd(Key(b.Code), on.Id);
        }

        return map;
    }

    /// <summary>
    /// All three Resolve methods share this shape. They look the name up by Key and fail with a
    /// validation error when creation is off. Otherwise they create the master through
    /// ICatalogService and store the new id in the map, so later groups in the same batch reuse it
    /// instead of creating a second one.
    /// </summary>
    private async Task<Result<Guid>> ResolveBrandAsync(
        Dictionary<string, Guid> map, string rawName, bool createMissing, CancellationToken ct)
    {
        var name = rawName.Trim();
        var key = Key(name);
        if (map.TryGetValue(key, out var id)) return Result.Success(id);
        if (!createMissing) return Error.Validation($"Brand '{name}' does not exist yet.");

        var created = await _catalog.CreateBrandAsync(new SaveBrand(name, true), ct);
        if (created.IsFailure) return created.Error;

        map[key] = created.Value.Id;
        return Result.Success(created.Value.Id);
    }

    private async Task<Result<Guid>> ResolveCategoryAsync(
        Dictionary<string, Guid> map, string? rawName, bool createMissing, CancellationToken ct)
    {
        // A blank category resolves to 'General', which may itself be created.
        var name = string.IsNullOrWhiteSpace(rawName) ? DefaultCategory : rawName.Trim();
        var key = Key(name);
        if (map.TryGetValue(key, out var id)) return Result.Success(id);
        if (!createMissing) return Error.Validation($"Category '{name}' does not exist yet.");

        var created = await _catalog.CreateCategoryAsync(new SaveCategory(name, null, 0, true), ct);
        if (created.IsFailure) return created.Error;

        map[key] = created.Value.Id;
        return Result.Success(created.Value.Id);
    }

    private async Task<Result<Guid>> ResolveUnitAsync(
        Dictionary<string, Guid> map, string? rawName, bool createMissing, CancellationToken ct)
    {
        var name = string.IsNullOrWhiteSpace(rawName) ? DefaultUnit : rawName.Trim();
        var key = Key(name);
        if (map.TryGetValue(key, out var id)) return Result.Success(id);
        if (!createMissing) return Error.Validation($"Unit '{name}' does not exist yet.");

        // A created unit uses the given name as both its name and its symbol, with UnitKind.Count.
        var created = await _catalog.CreateUnitAsync(
            new SaveUnit(name, name, UnitKind.Count, true), ct);
        if (created.IsFailure) return created.Error;

        map[key] = created.Value.Id;
        return Result.Success(created.Value.Id);
    }

    /// <summary>
    /// The opening date is passed through unchanged; the core checks it against the business day.
    /// </summary>
    public Task<Result<ImportResult>> ImportItemsAsync(
        IReadOnlyList<ImportItemRow> rows, bool createMissingMasters, CancellationToken ct,
        DateOnly? openingDate = null)
        => UnitOfWork.InTransactionAsync(_db, token => ImportItemsCoreAsync(rows, createMissingMasters, token, openingDate), ct);

    /// <summary>
    /// One atomic batch. Each product is created through
    /// <see cref="IProductService"/>, exactly as a hand-made product.
    ///
    /// Opening stock goes in separately, as <c>OpeningStock</c> adjustments
    /// grouped by warehouse. A product whose rows fail a check is skipped
    /// with every one of its rows reported.
    /// </summary>
    private async Task<Result<ImportResult>> ImportItemsCoreAsync(
        IReadOnlyList<ImportItemRow> rows, bool createMissingMasters, CancellationToken ct, DateOnly? openingDate)
    {
        if (rows is null || rows.Count == 0) return Error.Validation("Nothing to import.");

        // One "today" for the whole batch — stock going in at an opening date
        // can never be in the future, and a batch straddling midnight must not
        // straddle two definitions of today.
        var (today, _) = await BusinessClock.TodayAsync(_db, ct);
        // A date one day after today is refused; today or earlier passes. With no date given,
        // stock is dated today.
        if (openingDate is { } od && od > today)
            return Error.Validation("Opening stock can't be dated in the future.");

        if (rows.Count > MaxRows) return Error.Validation($"Import at most {MaxRows} rows per batch.");

        // All four maps are loaded once. The Resolve calls below add to categories, units and
        // brands as masters are created.
        var categories = await LoadCategoryMapAsync(ct);
        var units = await LoadUnitMapAsync(ct);
        var brands = await LoadBrandMapAsync(ct);
        var warehouses = await LoadWarehouseMapAsync(ct);

        var errors = new List<ImportRowError>();
        var productLines = new List<(int Number, ImportItemRow Row)>();

        // Row-shaped checks first, before anything resolves: one precise
        // message beats three derived ones downstream.
        for (var i = 0; i < rows.Count; i++)
        {
            var number = i + 1;
            var row = rows[i];

            if (string.IsNullOrWhiteSpace(row.Name))
            {
                errors.Add(new ImportRowError(number, "Name is required."));
                continue;
            }

            // Null prices pass; only an explicit negative in any of the six price columns rejects
            // the row.
            if (row.SalePrice is < 0 || row.MrpPrice is < 0 || row.WholesalePrice is < 0
                || row.CostPrice is < 0 || row.MinSellPrice is < 0 || row.SubUnitPrice is < 0)
            {
                errors.Add(new ImportRowError(number, "Prices cannot be negative."));
                continue;
            }

            if (row.OpeningStock is < 0)
            {
                errors.Add(new ImportRowError(number, "Opening stock cannot be negative."));
                continue;
            }

            // 'is not > 0' also catches a blank factor, so a sub-unit given without Sub Units per
            // Unit, or with 0, is rejected. The message names the main unit, falling back to Pcs.
            if (!string.IsNullOrWhiteSpace(row.SubUnit) && row.SubUnitsPerUnit is not > 0)
            {
                errors.Add(new ImportRowError(number,
                    $"Say how many {row.SubUnit.Trim()} make one {(string.IsNullOrWhiteSpace(row.Unit) ? DefaultUnit : row.Unit.Trim())} (Sub Units per Unit)."));
                continue;
            }

            // A place named and not found is a mistake, not a request to put
            // it somewhere else: silently defaulting would leave a person
            // believing their batch reached a branch that never saw it.
            if (!string.IsNullOrWhiteSpace(row.Warehouse) && !warehouses.ContainsKey(Key(row.Warehouse)))
            {
                errors.Add(new ImportRowError(number,
                    $"No warehouse or branch named '{row.Warehouse.Trim()}'."));
                continue;
            }

            productLines.Add((number, row));
        }

        // Products with their variants bundled — one product, N SKUs. Key is
        // the lower-cased name: what the sheet repeats, and what a re-run
        // would collide on anyway.
        var sheetNames = productLines.Select(v => Key(v.Row.Name)).Distinct().ToList();
        // Existing names are fetched once for the distinct keys of rows that passed the checks.
        // The database side lower-cases with ToLower so that it compares against Key.
        var existingNameList = await _db.Products.AsNoTracking()
            .Where(p => sheetNames.Contains(p.Name.ToLower()))
            .Select(p => p.Name.ToLower())
            .ToListAsync(ct);
        var existingNames = existingNameList.ToHashSet();
        var createdStock = new List<StockLine>();
        // Holds the row numbers of every line that belongs to a created product, whether or not it
        // carries stock; its size becomes the imported count.
        var imported = new HashSet<int>();

        foreach (var group in productLines.GroupBy(v => Key(v.Row.Name)))
        {
            var lines = group.ToList();
            // The group's first row supplies the product-level fields: category, unit, prices,
            // description and SKU. Later rows only contribute variants, stock and the flags
            // computed with Any.
            var first = lines[0].Row;
            var displayName = first.Name.Trim();

            // Every row of the product carries the same verdict.
            void fail(string message)
            {
                foreach (var line in lines)
                    errors.Add(new ImportRowError(line.Number, message));
            }

            if (existingNames.Contains(group.Key))
            {
                fail($"A product named '{displayName}' already exists — skipped (its stock was not added).");
                continue;
            }

            // Variant attributes are agreed across the group or not at all —
            // half-named variants would leave the product half-usable.
            var variantNames = lines.Select(l => l.Row.Variant?.Trim())
                .Where(v => !string.IsNullOrEmpty(v)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Variant names were de-duplicated case-insensitively, keeping the first spelling, so
            // 'Red' and 'red' are one variant.
            if (variantNames.Count > 0 && lines.Any(l => string.IsNullOrWhiteSpace(l.Row.Variant)))
            {
                fail($"'{displayName}' has variants, so every row of it needs a Variant (e.g. 'Colour: Red, Size: M').");
                continue;
            }

            // Category and unit come from the first row only. A different value on a later row of
            // the same product is not read.
            var catResolved = await ResolveCategoryAsync(categories, first.Category, createMissingMasters, ct);
            if (catResolved.IsFailure) { fail(catResolved.Error.Message); continue; }

            var unitResolved = await ResolveUnitAsync(units, first.Unit, createMissingMasters, ct);
            if (unitResolved.IsFailure) { fail(unitResolved.Error.Message); continue; }

            // Sub-unit: a different unit from the main one, or the pair means
            // nothing.
            Guid? subUnitId = null;
            // The first row that names a sub-unit decides it. A resolved id equal to the main
            // unit's fails the product, for example 'Pcs' against unit 'pcs', or a name that
            // matches the main unit's symbol.
            var subUnitRow = lines.Select(l => l.Row).FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.SubUnit));
            if (subUnitRow is not null)
            {
                var subResolved = await ResolveUnitAsync(units, subUnitRow.SubUnit, createMissingMasters, ct);
                if (subResolved.IsFailure) { fail(subResolved.Error.Message); continue; }

                if (subResolved.Value == unitResolved.Value)
                {
                    fail("The sub-unit must differ from the unit.");
                    continue;
                }

                subUnitId = subResolved.Value;
            }

            Guid? brandId = null;
            // Brand likewise comes from the first row that names one; with no brand, brandId stays
            // null.
            var brandRow = lines.Select(l => l.Row).FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.Brand));
            if (brandRow is not null)
            {
                var brandResolved = await ResolveBrandAsync(brands, brandRow.Brand!, createMissingMasters, ct);
                if (brandResolved.IsFailure) { fail(brandResolved.Error.Message); continue; }
                brandId = brandResolved.Value;
            }

            // Same gate as the product form, checked on the ROW before anything
            // is created: a half-imported product would be worse than none.
            var sale = first.SalePrice ?? 0m;
            // A missing product price counts as 0. leafSale below gives a variant row its own sale
            // price when that price differs; a product without variants always uses the first
            // row's. Traced: with product sale 100, a variant row with sale 120 gives 120, and a
            // variant row with blank sale gives 100.
            var cost = first.CostPrice ?? 0m;

            // A variant row's own sale price, when it differs from the
            // product's.
            decimal leafSale(ImportItemRow r) => variantNames.Count > 0
                && r.SalePrice is { } s && s != sale ? s : sale;

            // Each stocked row is checked with its own cost, falling back to the product's. With
            // the first row costing 50, a later stocked row with blank cost passes as 50. A
            // stocked product with no cost anywhere fails every row.
            if (lines.Any(v => v.Row.OpeningStock is > 0 && (v.Row.CostPrice ?? cost) <= 0))
            {
                fail(OpeningStockGuard.MissingCost(displayName));
                continue;
            }

            if (lines.Any(v => v.Row.OpeningStock is > 0 && leafSale(v.Row) <= 0))
            {
                fail(OpeningStockGuard.MissingSalePrice(displayName));
                continue;
            }

            // The FIRST row carrying a sub-unit price fixes the product's
            // "loose" price; a variant whose figures differ carries its own.
            var looseRow = subUnitId is null ? null
                : lines.Select(v => v.Row.SubUnitPrice).FirstOrDefault(x => x is not null);

            // looseRow is null when no sub-unit was resolved, and then so is every leaf price. A
            // variant keeps its own loose price only when it differs from looseRow or when its
            // sale price differs from the product's. Traced with product loose 10 and sale 100:
            // loose 12 gives 12, loose 10 with sale 100 gives null, and loose 10 with sale 120
            // keeps 10.
            decimal? leafUnitPrice(ImportItemRow r)
            {
                if (subUnitId is null || r.SubUnitPrice is not { } loose) return null;
                return loose != looseRow || (r.SalePrice is { } s && s != sale) ? loose : null;
            }

            // Each variant is built from the first row that names it. Its sale, MRP, wholesale and
            // cost go in only when they differ from the first row's figures, otherwise null.
            // Further rows for the same variant still add their own stock below.
            var variants = variantNames.Select(vn =>
            {
                var vRow = lines.First(l => string.Equals(l.Row.Variant?.Trim(), vn, StringComparison.OrdinalIgnoreCase)).Row;
                return new SaveProductVariant(
                    null,
                    Clean(vRow.Sku),
                    vn,
                    VariantAttributes(vn!),
                    vRow.SalePrice is { } s && s != sale ? s : null,
                    true,
                    0m,
                    null,
                    0m,
                    vRow.MrpPrice is { } m && m != (first.MrpPrice ?? 0m) ? m : null,
                    vRow.WholesalePrice is { } w && w != (first.WholesalePrice ?? 0m) ? w : null,
                    vRow.CostPrice is { } c && c != cost ? c : null,
                    true,
                    null,
                    false,
                    null,
                    leafUnitPrice(vRow),
                    true,
                    null);
            }).ToList();

            // The SKU goes on the product only when there are no variants, and MRP defaults to the
            // sale price. Three values are derived across all lines: whether any row has a batch
            // number, whether any row has an expiry date, and whether variants exist.
            var productResult = await _products.CreateAsync(new SaveProduct(
                displayName,
                variants.Count > 0 ? null : Clean(first.Sku),
                Clean(first.Description),
                catResolved.Value,
                brandId,
                unitResolved.Value,
                null,
                first.MrpPrice ?? sale,
                first.WholesalePrice ?? 0m,
                first.MinSellPrice,
                first.ReorderLevel ?? 0m,
                lines.Any(v => !string.IsNullOrWhiteSpace(v.Row.BatchNo)),
                true,
                null,
                sale,
                cost,
                subUnitId,
                subUnitRow?.SubUnitsPerUnit ?? 0m,
                0m,
                null,
                0m,
                false,
                null,
                0m,
                variants.Count > 0,
                variants.Count > 0 ? variants : null,
                lines.Any(v => v.Row.ExpiryDate is not null),
                false,
                null,
                null,
                WarrantyUnit.Months,
                0,
                null,
                null,
                0m,
                null,
                looseRow,
                false,
                null,
                null,
                null,
                Clean(first.Fits),
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null), ct);

            if (productResult.IsFailure) { fail(productResult.Error.Message); continue; }

            // Created variants are matched back to sheet rows by trimmed name, case-insensitively,
            // so each row's stock attaches to its variant.
            var created = productResult.Value.Variants ?? Array.Empty<ProductVariantDto>();
            var byName = created.ToDictionary(v => v.VariantName.Trim(), v => v.Id, StringComparer.OrdinalIgnoreCase);

            foreach (var (number, row) in lines)
            {
                // Once the product exists, every one of its rows counts as imported, including
                // rows with no stock to add.
                imported.Add(number);
                if (row.OpeningStock is not > 0) continue;

                Guid? variantId = string.IsNullOrWhiteSpace(row.Variant) ? null : byName.GetValueOrDefault(row.Variant.Trim());
                // The indexer cannot miss, because rows naming an unknown place were rejected in
                // the first loop.
                var warehouseId = string.IsNullOrWhiteSpace(row.Warehouse) ? Guid.Empty : warehouses[Key(row.Warehouse)];

                createdStock.Add(new StockLine(number, warehouseId, new AdjustmentLineInput(
                    productResult.Value.Id, variantId, Clean(row.BatchNo), row.OpeningStock.Value,
                    row.CostPrice ?? cost, row.ExpiryDate, null, null, null, null, null, null, null)));
            }
        }

        // Opening stock after the products, grouped by warehouse, at most 200
        // lines per adjustment. An empty warehouse id is passed as none.
        foreach (var group in createdStock.GroupBy(s => s.WarehouseId))
        {
            // Each chunk becomes one adjustment, so 450 lines for one warehouse make three
            // adjustments of 200, 200 and 50. Stock is dated openingDate, or the batch's today
            // when none was given.
            foreach (var chunk in group.Chunk(200))
            {
                var adjustment = await _adjustments.CreateAsync(new CreateAdjustment(
                    group.Key == Guid.Empty ? null : group.Key,
                    openingDate ?? today,
                    AdjustmentReason.Opening,
                    chunk.Select(c => c.Input).ToList(),
                    "Opening stock (import)",
                    null), ct);

                // A failed adjustment neither stops the loop nor removes the products. Its rows
                // stay counted as imported and also carry an error.
                if (adjustment.IsFailure)
                {
                    // The product exists but its stock does not; every row of
                    // the chunk says so.
                    foreach (var c in chunk)
                        errors.Add(new ImportRowError(c.Line, $"Item created, but its opening stock was not added: {adjustment.Error.Message}"));
                }
            }
        }

        // Counts stock lines without a positive unit cost, ignoring any line whose row already has
        // an error.
        var uncostedCount = createdStock.Count(s => s.Input.UnitCost is not > 0 && !errors.Any(e => e.Row == s.Line));

        // The failed count is every input row not in imported, whether a row check or its product
        // group rejected it. Errors are sorted by row because group failures and stock failures
        // are added out of row order.
        return Result.Success(new ImportResult(imported.Count, rows.Count - imported.Count,
            errors.OrderBy(e => e.Row).ToList(), uncostedCount));
    }

    public async Task<Result<ImportResult>> ImportCombosAsync(
        IReadOnlyList<ImportComboRow> rows, CancellationToken ct)
    {
        if (rows is null || rows.Count == 0) return Error.Validation("Nothing to import.");
        if (rows.Count > MaxRows) return Error.Validation($"Import at most {MaxRows} rows per batch.");

        // Category and unit maps are loaded so missing ones can be created; combos always create
        // missing masters.
        var categories = await LoadCategoryMapAsync(ct);
        var units = await LoadUnitMapAsync(ct);

        // Components are looked up by SKU or name.
        var refs = rows.Where(r => !string.IsNullOrWhiteSpace(r.Item))
                       .Select(r => Key(r.Item)).Distinct().ToList();

        // One query fetches every product whose SKU or name matches a component reference, and one
        // more fetches their variants, so the row loop below works in memory.
        var products = await _db.Products.AsNoTracking()
            .Where(p => refs.Contains(p.Sku.ToLower()) || refs.Contains(p.Name.ToLower()))
            .Select(p => new { p.Id, p.Name, p.Sku, p.Kind })
            .ToListAsync(ct);

        var productIds = products.Select(p => p.Id).ToList();
        var variants = await _db.ProductVariants.AsNoTracking()
            .Where(v => productIds.Contains(v.ProductId))
            .Select(v => new { v.Id, v.ProductId, v.VariantName })
            .ToListAsync(ct);

        // A combo import only ever CREATES: any product already carrying the
        // name is a reason to skip.
        var comboNames = rows
            .Where(r => !string.IsNullOrWhiteSpace(r.Combo))
            .Select(r => Key(r.Combo)).Distinct().ToList();

        // Lower-cased names of existing products that match any combo name; a group that hits one
        // is skipped whole.
        var existing = (await _db.Products.AsNoTracking()
            .Where(p => comboNames.Contains(p.Name.ToLower()))
            .Select(p => p.Name.ToLower()).ToListAsync(ct))
            .ToHashSet();

        var errors = new List<ImportRowError>();
        var imported = 0;

        // Row numbers are 1-based positions in the input. Rows with no combo name each get their
        // own error and join no group.
        var perRow = rows
                .Select((r, i) => (Number: i + 1, Row: r))
                .ToList();

        foreach (var (number, _) in perRow.Where(x => string.IsNullOrWhiteSpace(x.Row.Combo)))
            errors.Add(new ImportRowError(number, "Combo name is required."));

        // One combo per name; its rows are its components.
        foreach (var group in perRow
            .Where(x => !string.IsNullOrWhiteSpace(x.Row.Combo))
            .GroupBy(x => Key(x.Row.Combo)))
        {
            var lines = group.ToList();
            var first = lines[0].Row;

            // Every row of the combo carries the same verdict.
            void fail(string message)
            {
                foreach (var line in lines)
                    errors.Add(new ImportRowError(line.Number, message));
            }

            if (existing.Contains(group.Key))
            {
                fail($"'{first.Combo.Trim()}' already exists — skipped.");
                continue;
            }

            // Components are gathered in row order. The first row that fails stops the loop, and
            // its message is applied to every row of the combo.
            var components = new List<ComboComponentInput>();
            string? problem = null;
            foreach (var (_, row) in lines)
            {
                var key = string.IsNullOrWhiteSpace(row.Item) ? "" : Key(row.Item);
                // SKU wins over name: if 'abc-1' is one product's SKU and another product's name,
                // the SKU match is used.
                var product = products.FirstOrDefault(p => p.Sku?.ToLower() == key)
                    ?? products.FirstOrDefault(p => p.Name.ToLower() == key);
                if (product is null)
                {
                    problem = $"No item '{row.Item?.Trim()}' (by SKU or name) — import the items first.";
                    break;
                }

                if (product.Kind == ProductKind.Combo)
                {
                    problem = $"'{product.Name}' is itself a combo.";
                    break;
                }

                if (row.Qty <= 0)
                {
                    problem = $"Quantity of '{product.Name}' must be more than zero.";
                    break;
                }

                // Same leaf rule as a sale line: variants mean a name, none
                // means none.
                Guid? variantId = null;
                // A product with variants needs the row to name one, matched trimmed and
                // case-insensitively; the error lists up to five variant names as a hint. For a
                // product without variants, any Variant text is ignored.
                var productVariants = variants.Where(v => v.ProductId == product.Id).ToList();
                if (productVariants.Count > 0)
                {
                    var leaf = productVariants.FirstOrDefault(v =>
                        string.Equals(v.VariantName.Trim(), row.Variant?.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (leaf is null)
                    {
                        problem = $"'{product.Name}' has variants — name one ({string.Join(", ", productVariants.Take(5).Select(v => v.VariantName))}).";
                        break;
                    }

                    variantId = leaf.Id;
                }

                components.Add(new ComboComponentInput(product.Id, variantId, row.Qty));
            }

            if (problem is not null)
            {
                fail(problem);
                continue;
            }

            // The first positive Sale Price among the combo's rows is used; if none is positive,
            // the combo fails.
            var salePrice = lines.Select(x => x.Row.SalePrice).FirstOrDefault(p => p is > 0);
            if (salePrice is null)
            {
                fail("Give the combo a Sale Price.");
                continue;
            }

            // Category is the first non-blank one among the rows, defaulting to General. Missing
            // masters are always created here, and the unit is always the default Pcs.
            var catResolved = await ResolveCategoryAsync(
                categories, lines.Select(x => x.Row.Category).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c)), true, ct);
            if (catResolved.IsFailure) { fail(catResolved.Error.Message); continue; }

            var unitResolved = await ResolveUnitAsync(units, null, true, ct);
            if (unitResolved.IsFailure) { fail(unitResolved.Error.Message); continue; }

            // The combo SKU is the first non-blank SKU among its rows, or null.
            var creating = await _combos.CreateAsync(new SaveCombo(
                first.Combo.Trim(), Clean(lines.Select(x => x.Row.Sku).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))), null,
                catResolved.Value, unitResolved.Value, null, salePrice.Value, components, 0m,
                true, null, null, null), ct);

            if (creating.IsFailure) { fail(creating.Error.Message); continue; }
            // A success counts every row of the combo. The failed figure below covers all
            // remaining rows, including those with no combo name.
            imported += lines.Count;
        }

        return Result.Success(new ImportResult(imported, rows.Count - imported,
            errors.OrderBy(e => e.Row).ToList(), 0));
    }

    /// <summary>
    /// Builds the same first-wins, lower-cased map used for categories, here for brands.
    /// </summary>
    private async Task<Dictionary<string, Guid>> LoadBrandMapAsync(CancellationToken ct)
        => (await _catalog.ListBrandsAsync(ct))
            .GroupBy(b => Key(b.Name))
            .ToDictionary(g => g.Key, g => g.First().Id);

    /// <summary>
    /// One stocked leaf from a sheet row. The row number lets a failed
    /// adjustment be reported on the rows it came from.
    /// </summary>
    private sealed record StockLine(int Line, Guid WarehouseId, AdjustmentLineInput Input);
}
