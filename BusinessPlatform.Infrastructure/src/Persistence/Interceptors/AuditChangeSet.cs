namespace BusinessPlatform.Infrastructure.Persistence.Interceptors;

using System.Collections.Concurrent;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Hr;
using BusinessPlatform.Domain.Operations;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using Inventory = BusinessPlatform.Domain.Inventory;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;

/// <summary>
/// The versioned entities captured as they are saved, as the immutable
/// snapshot the write-time audit rows live on: dot-free type code, label,
/// and per changed column the old and new value, identity and workflow
/// columns skipped.
/// <para>
/// Captured while the context is tracking changes — after they are saved
/// they are no longer tracked and carry neither their original values nor,
/// for a delete, their columns.
/// </para>
/// </summary>
public sealed class AuditChangeSet
{
    /// <summary>Most entities recorded per save: a bulk import stays in budget.</summary>
    private const int MaxRecords = 60;

    /// <summary>Longest text stored for a single value — a memo is not evidence.</summary>
    private const int MaxText = 120;

    /// <summary>
    /// The versioned types, by CLR type. Pricing lines, batches and other
    /// product sub-rows carry the product they belong to.
    /// </summary>
    private static readonly Dictionary<Type, string> Watched = new()
    {
        [typeof(SalesInvoice)] = "Sale",
        [typeof(SalesInvoiceLine)] = "SaleLine",
        [typeof(SalesReturn)] = "SaleReturn",
        [typeof(SalesReturnLine)] = "SaleReturnLine",
        [typeof(Purchase)] = "Purchase",
        [typeof(PurchaseLine)] = "PurchaseLine",
        [typeof(PurchaseReturn)] = "PurchaseReturn",
        [typeof(PurchaseReturnLine)] = "PurchaseReturnLine",
        [typeof(Payment)] = "Payment",
        [typeof(CashbookEntry)] = "Cashbook",
        [typeof(FinancialAccount)] = "Account",
        [typeof(Product)] = "Product",
        [typeof(ProductVariant)] = "Variant",
        [typeof(PriceListItem)] = "PriceListItem",
        [typeof(Inventory.StockBalance)] = "Stock",
        [typeof(Inventory.StockAdjustment)] = "Adjustment",
        [typeof(Inventory.StockTransfer)] = "Transfer",
        [typeof(Party)] = "Party",
        [typeof(PartyWaiver)] = "Waiver",
        [typeof(Employee)] = "Employee",
    };

    /// <summary>Identity and stamp columns — bookkeeping, not the record.</summary>
    private static readonly HashSet<string> Skipped = new(StringComparer.Ordinal)
    {
        "Id", "BusinessId", "CreatedAtUtc", "CreatedByUserId",
        "UpdatedAtUtc", "UpdatedByUserId", "DeletedAtUtc",
        "SearchText",

        // images and ordering, not the record
        "PhotoUrl", "ImageUrl",
        "SortOrder",
    };

    /// <summary>
    /// The audited columns per entity type, resolved once per type rather
    /// than on every save.
    /// </summary>
    private static readonly ConcurrentDictionary<IEntityType, IProperty[]> Columns = new();

    /// <summary>
    /// Keyed by type code as well as id, so two watched types that share a Guid are still recorded
    /// as separate rows.
    /// </summary>
    private readonly Dictionary<(string Type, Guid Id), AuditChange> _changes = [];

    private bool _truncated;

    /// <summary>The entities this save changed or deleted, with the changed columns.</summary>
    public IReadOnlyCollection<AuditChange> Changes => _changes.Values;

    /// <summary>True when more changed rows than fit in a save's budget were seen.</summary>
    public bool Truncated => _truncated;

    /// <summary>
    /// Records one tracked entity after a successful save — anything that
    /// is not a watched row in an added, modified or deleted state is
    /// ignored. Called while the context is still tracking.
    /// </summary>
    internal void Capture(EntityEntry entry)
    {
        if (entry.State is not (EntityState.Modified or EntityState.Added
                or EntityState.Deleted))
            return;

        // The lookup uses the exact runtime type, so a subclass of a watched type is not matched.
        if (!Watched.TryGetValue(entry.Entity.GetType(), out var code))
            return;

        // Only entities that expose an Id through IEntity can be keyed; any other watched type is
        // ignored.
        if (entry.Entity is not IEntity entity)
            return;

        var key = (code, entity.Id);
        // The budget applies only to rows not yet recorded, so a row already captured keeps
        // collecting columns after the cap is reached.
        if (!_changes.TryGetValue(key, out var change)
            && _changes.Count >= MaxRecords)
        {
            // Any row past the budget, added, changed or deleted, is dropped and marks the set
            // truncated.
            _truncated = true;
            return;
        }

        // A row first captured as added stays added however often it is changed before the save
        // ends; otherwise a later capture's state replaces the earlier one.
        var op = entry.State == EntityState.Deleted ? "d"
            : entry.State == EntityState.Added ? "a" : "u";

        var fields = change?.Fields
            ?? new Dictionary<string, object?[]>(StringComparer.Ordinal);

        foreach (var property in Columns.GetOrAdd(entry.Metadata, ResolveColumns))
        {
            var propertyEntry = entry.Property(property.Name);
            // An added row has no prior value and a deleted row no later one, so each side is
            // forced to null rather than read.
            var oldValue = entry.State == EntityState.Added ? null
                : propertyEntry.OriginalValue;
            var newValue = entry.State == EntityState.Deleted ? null
                : propertyEntry.CurrentValue;
            // Equals compares boxed values, so a decimal 1.0 and 1.00 count as equal and are
            // skipped.
            if (entry.State == EntityState.Modified
                && Equals(oldValue, newValue))
                continue;

            // an added or deleted row's nulls, zeros and blanks are defaults, not facts
            var fresh = entry.State != EntityState.Modified &&
                (newValue ?? oldValue) is null or "" or false or 0m or 0;

            // For an added row only the new value is checked and for a deleted row only the old
            // one, because the other side is always null here.
            if (fresh)
                continue;

            // later changes to the same column keep the first old value
            if (fields.TryGetValue(property.Name, out var seen))
                seen[1] = Plain(newValue);
            else
                fields[property.Name] = [Plain(oldValue), Plain(newValue)];
        }

        // a value that went away and came back within the save is not a change
        foreach (var name in fields
            .Where(f => op == "u" && Equals(f.Value[0], f.Value[1]))
            .Select(f => f.Key)
            .ToList())
            fields.Remove(name);

        // A row whose every recorded column is dropped is removed entirely, even if an earlier
        // capture in the same save had recorded it.
        if (fields.Count == 0)
        {
            // nothing recorded is left for this row
            if (change is not null)
                _changes.Remove(key);
            return;
        }

        // The label and product come from the first capture of a row, so a delete that follows an
        // edit keeps the values seen when the row was first recorded.
        _changes[key] = new AuditChange(code, entity.Id,
            change is null ? op : change.Op == "a" ? "a" : op,
            change?.Label ?? LabelOf(entry.Entity),
            change?.ProductId ?? ProductOf(entry.Entity), fields);
    }

    /// <summary>
    /// Shadow, concurrency and key columns are excluded along with the named bookkeeping ones; only
    /// simple scalar types survive, so navigations and owned values are never recorded.
    /// </summary>
    private static IProperty[] ResolveColumns(IEntityType type)
        => type.GetProperties()
            .Where(p => !p.IsShadowProperty() && !p.IsConcurrencyToken
                && !p.IsPrimaryKey() && !Skipped.Contains(p.Name))
            .Where(p => IsPlain(Nullable.GetUnderlyingType(p.ClrType) ?? p.ClrType))
            .ToArray();

    /// <summary>
    /// Checked against the underlying type, so int? and decimal? pass as int and decimal.
    /// </summary>
    private static bool IsPlain(Type t) =>
        t == typeof(decimal) || t == typeof(int) || t == typeof(long)
            || t == typeof(bool) || t == typeof(string)
            || t == typeof(DateOnly) || t.IsEnum;

    /// <summary>
    /// A string longer than 120 characters is cut to its first 120; a date becomes yyyy-MM-dd text
    /// so it compares and serialises as plain text.
    /// </summary>
    private static object? Plain(object? value) =>
        value switch
        {
            null => null,
            string s => s.Length <= MaxText ? s : s[..MaxText],
            DateOnly d => d.ToString("yyyy-MM-dd"),

            // an enum is written as its name, not its number
            Enum e => e.ToString(),
            _ => value
        };

    /// <summary>The row's own name or number, for a deleted row's audit.</summary>
    private static string? LabelOf(object entity) =>
        entity switch
        {
            SalesInvoice x => x.Number,
            SalesReturn x => x.Number,
            Purchase x => x.Number,
            PurchaseReturn x => x.Number,
            Payment x => x.Number,
            CashbookEntry x => x.Number,
            Inventory.StockAdjustment x => x.Number,
            Inventory.StockTransfer x => x.Number,
            PartyWaiver x => x.Number,
            FinancialAccount x => x.Name,
            Product x => x.Name,
            Party x => x.Name,
            Employee x => x.FullName,
            Inventory.StockBalance x => x.BatchNo,
            SalesInvoiceLine x => x.BatchNo,
            PurchaseLine x => x.BatchNo,
            _ => null
        };

    /// <summary>
    /// Only line and product sub-row types carry a product; every other watched type yields null.
    /// </summary>
    private static Guid? ProductOf(object entity) =>
        entity switch
        {
            Inventory.StockBalance x => x.ProductId,
            SalesInvoiceLine x => x.ProductId,
            SalesReturnLine x => x.ProductId,
            PurchaseLine x => x.ProductId,
            PurchaseReturnLine x => x.ProductId,
            ProductVariant x => x.ProductId,
            PriceListItem x => x.ProductId,
            _ => null
        };
}
