using System.Text;
using System.Text.Json;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Audit;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Who did what, and when. <c>GET</c> is the paged, filterable list behind the Activity page;
/// <c>GET /export</c> writes the same rows — within the same filters — as CSV.
/// </summary>
/// <remarks>
/// Every audit row already carries the module in <c>entity_type</c>, the verb in <c>action</c>
/// and the actor in <c>aegis_user_id</c>; this controller exposes those, plus what each database
/// write <em>changed</em>.
///
/// The date window is taken on the operator's calendar (Asia/Dhaka) and converted whole to UTC
/// before it reaches the query, so a day is one civil day for every viewer.
/// </remarks>
[Route("api/activity")]
public sealed class ActivityController : TenantControllerBase
{
    /// <summary>The export never reads more than this many rows, whatever the caller asked for.</summary>
    /// <remarks>
    /// A CSV is a deliverable you open, not a dump the server must serialise whole. Ten thousand
    /// rows is a busy month's receipts and payments many times over; past that the operator should
    /// narrow the range — the response is small enough to hold in memory and write in one go.
    /// </remarks>
    private const int ExportLimit = 10000;

    private readonly AppDbContext _db;
    private readonly ITenantContext _tenant;
    private readonly ICurrentUser _user;
    private readonly IUserDirectory _users;
    private readonly ActivityRecorder _activity;
    private readonly CostAccess _cost;
    private readonly IPlatformSettingsService _settings;

    public ActivityController(
        AppDbContext db, ITenantContext tenant, ICurrentUser user, IUserDirectory users,
        ActivityRecorder activity, CostAccess cost, IPlatformSettingsService settings)
    {
        _settings = settings;
        _cost = cost;
        _db = db;
        _tenant = tenant;
        _user = user;
        _users = users;
        _activity = activity;
    }

    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] Guid? userId, [FromQuery] string? module,
        [FromQuery] DateOnly? from, [FromQuery] DateOnly? to,
        [FromQuery] int page = 1, [FromQuery] int pageSize = 50, CancellationToken ct = default)
    {
        var paging = new PageRequest(page, pageSize);
        var window = Window(from, to);
        var filtered = Filter(window, userId, module);

        // Count first, then page: the Activity page pages actual data, so it needs a real total.
        var total = await filtered.CountAsync(ct);

        // Facets run over the whole window, not the selected user/module, so each dropdown still
        // lists every choice: picking one person does not erase the list of people to choose from.
        var byUser = await window
            .GroupBy(a => a.AegisUserId)
            .Select(g => new { Id = g.Key, Count = g.Count() })
            .ToListAsync(ct);
        var byModule = await window
            .GroupBy(a => a.EntityType)
            .Select(g => new { Module = g.Key, Count = g.Count() })
            .OrderByDescending(g => g.Count)
            .ToListAsync(ct);

        // Settings are writable, so the answer is resolved per request rather than captured at
        // startup — a change takes effect without restarting the API.
        var retention = await AuditRetentionDto.LoadAsync(_settings, ct);

        // Ordered by time only, so rows sharing a timestamp may shift between pages.
        var rows = await filtered
            .OrderByDescending(a => a.OccurredAtUtc)
            .Skip(paging.Skip).Take(paging.NormalizedSize)
            .ToListAsync(ct);

        // Names cover both the page's actors and every facet actor, so the people dropdown gets
        // labels for people not on this page.
        var names = await _users.GetDisplayNamesAsync(
            rows.Select(r => r.AegisUserId).Concat(byUser.Select(p => p.Id)).Distinct().ToList(), ct);

        return Ok(new ActivityPageDto(
            await ToDtosAsync(rows, names, ct), total, paging.NormalizedPage, paging.NormalizedSize,
            byUser.OrderByDescending(p => p.Count)
                .Select(p => new ActivityFacetDto(
                    p.Id.ToString(), names.GetValueOrDefault(p.Id) ?? "—", p.Count))
                .ToList(),
            byModule.Select(m => new ActivityFacetDto(m.Module, m.Module, m.Count)).ToList(),
            retention.ChangeMonths, retention.MessageMonths));
    }

    [HttpGet("export")]
    public async Task<IActionResult> Export(
        [FromQuery] Guid? userId, [FromQuery] string? module,
        [FromQuery] DateOnly? from, [FromQuery] DateOnly? to, CancellationToken ct = default)
    {
        // Ordering before Take keeps the newest rows when the limit cuts the result.
        var rows = await Filter(Window(from, to), userId, module)
            .OrderByDescending(a => a.OccurredAtUtc)
            .Take(ExportLimit)
            .ToListAsync(ct);

        var names = await _users.GetDisplayNamesAsync(rows.Select(r => r.AegisUserId).Distinct().ToList(), ct);

        var csv = new StringBuilder();
        csv.AppendLine("Time (Dhaka),Person,Module,Action,Method,Number,Record id,IP,Changes (before → after)");
        foreach (var r in await ToDtosAsync(rows, names, ct))
        {
            csv.Append(Cell(r.OccurredAtUtc.ToOffset(Offset).ToString("yyyy-MM-dd HH:mm:ss"))).Append(',')
               .Append(Cell(r.UserName)).Append(',')
               .Append(Cell(r.Module)).Append(',')
               .Append(Cell(r.Action)).Append(',')
               .Append(Cell(r.Method)).Append(',')
               .Append(Cell(r.Number)).Append(',')
               .Append(Cell(r.EntityId?.ToString())).Append(',')
               .Append(Cell(r.IpAddress)).Append(',')
               .Append(Cell(Describe(r.Changes)))
               .AppendLine();
        }

        // The export is itself audited, with the filters as asked rather than as trimmed, and the
        // count of rows actually written, at most ExportLimit.
        _activity.Record(new ActivityLog
        {
            BusinessId = _tenant.BusinessId,
            AegisUserId = _user.UserId,
            Action = "Activity.Export",
            EntityType = "Activity",
            DataJson = JsonSerializer.Serialize(new { Method = "GET", Count = rows.Count, From = from, To = to, Module = module, UserId = userId }),
            IpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
            OccurredAtUtc = DateTimeOffset.UtcNow,
        });

        // The UTF-8 byte-order mark makes spreadsheet programs read the arrows and dashes as UTF-8
        // rather than a legacy code page.
        var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv.ToString())).ToArray();
        var name = $"activity-{DateTimeOffset.UtcNow.ToOffset(Offset):yyyy-MM-dd}.csv";
        return File(bytes, "text/csv; charset=utf-8", name);
    }

    /// <summary>The tenant's own rows inside the requested civil-day window.</summary>
    private IQueryable<ActivityLog> Window(DateOnly? from, DateOnly? to)
    {
        var businessId = _tenant.BusinessId;
        // Every query in this controller starts here, so the tenant filter cannot be skipped by a
        // caller's filters.
        var q = _db.ActivityLogs.AsNoTracking().Where(a => a.BusinessId == businessId);
        // Local midnight of the from-day becomes 18:00 UTC of the previous day; with no from or to
        // the window is unbounded on that side.
        if (from is { } f) { var fromUtc = new DateTimeOffset(f.ToDateTime(TimeOnly.MinValue), Offset).ToUniversalTime(); q = q.Where(a => a.OccurredAtUtc >= fromUtc); }
        // The upper bound is exclusive at the next local midnight, so to=2024-03-10 keeps rows
        // before 2024-03-09T18:00Z and the whole of that day is included.
        if (to is { } t) { var toUtc = new DateTimeOffset(t.AddDays(1).ToDateTime(TimeOnly.MinValue), Offset).ToUniversalTime(); q = q.Where(a => a.OccurredAtUtc < toUtc); }
        return q;
    }

    private static IQueryable<ActivityLog> Filter(IQueryable<ActivityLog> window, Guid? userId, string? module)
    {
        if (userId is { } u) window = window.Where(a => a.AegisUserId == u);
        if (!string.IsNullOrWhiteSpace(module)) { var m = module.Trim(); window = window.Where(a => a.EntityType == m); }
        return window;
    }

    /// <summary>
    /// Shapes the DTOs, labelling product ids the audit wrote as bare UUIDs with the product's
    /// name and dropping cost-bearing fields the caller may not see.
    /// </summary>
    private async Task<List<ActivityRowDto>> ToDtosAsync(
        IReadOnlyList<ActivityLog> rows, IReadOnlyDictionary<Guid, string?> names, CancellationToken ct)
    {
        var parsed = rows.Select(Parse).ToList();
        var productIds = parsed.SelectMany(p => p.Changes ?? []).Select(c => c.ProductId)
            .OfType<Guid>().Distinct().ToList();
        var products = productIds.Count == 0
            ? new Dictionary<Guid, string?>()
            : await _db.Products.IgnoreQueryFilters().AsNoTracking()
                .Where(p => p.BusinessId == _tenant.BusinessId && productIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        // Asked only when some row actually carries changes, so the common case incurs no lookup.
        var seeCost = !parsed.Any(p => p.Changes is { Count: > 0 })
            || await _cost.CanSeeAsync(ct);

        return rows.Select((a, i) =>
        {
            var p = parsed[i];
            var changes = p.Changes?.Select(c => new ActivityChangeDto(
                    c.Type, c.Id, c.Op, c.Label,
                    c.ProductId is { } pid ? products.GetValueOrDefault(pid) : null,
                    c.Fields.Where(f => seeCost || !CostFields.Contains(f.Key))
                        .Select(f => new ActivityFieldDto(f.Key, f.Value.ElementAtOrDefault(0), f.Value.ElementAtOrDefault(1))).ToList()))
                .Where(c => c.Fields.Count > 0)
                .ToList();
            return new ActivityRowDto(
                a.Id, a.OccurredAtUtc, a.AegisUserId, names.GetValueOrDefault(a.AegisUserId) ?? "—",
                a.Action, a.EntityType, a.EntityId, p.Number, p.Method, a.IpAddress,
                changes is { Count: > 0 } ? changes : null, p.More);
        }).ToList();
    }

    private static Stored Parse(ActivityLog a)
    {
        // Rows without data, or with unreadable JSON, still list, just with no method, number or
        // changes.
        if (string.IsNullOrEmpty(a.DataJson)) return new(null, null, null, false);
        try
        {
            using var doc = JsonDocument.Parse(a.DataJson);
            var root = doc.RootElement;
            // A "changes" value that is not an array is ignored rather than failing the row.
            var changes = root.TryGetProperty("changes", out var ch) && ch.ValueKind == JsonValueKind.Array
                ? JsonSerializer.Deserialize<List<StoredChange>>(ch, ReadJson)
                : null;
            // Only a JSON true sets More; any other value or absence reads as false.
            var more = root.TryGetProperty("more", out var m) && m.ValueKind == JsonValueKind.True;
            return new(Str(root, "method"), Str(root, "number"), changes, more);
        }
        catch (JsonException) { return new(null, null, null, false); }
    }

    /// <summary>Cost-bearing columns.</summary>
    private static readonly HashSet<string> CostFields = new(StringComparer.Ordinal)
    {
        "CostPrice", "LastPurchasePrice", "MovingAvgCost", "CogsAmount", "CogsTotal",
        "UnitCost", "LandedUnitCost", "CostAmount", "CostPriceOverride",
    };

    /// <summary>The export's one-line rendering of the same captured changes the list shows expanded.</summary>
    private static string? Describe(IReadOnlyList<ActivityChangeDto>? changes) =>
        changes is null ? null : string.Join("; ", changes.Select(c => $"{c.Type} {c.Product ?? c.Label}".TrimEnd()
                + (c.Op == "d" ? " (removed)" : c.Op == "a" ? " (added)" : "") + " "
                + string.Join(", ", c.Fields.Select(f => $"{f.Field} {Show(f.Before)} → {Show(f.After)}"))));

    /// <summary>
    /// Strings print unquoted; numbers, booleans and objects print as their raw JSON text.
    /// </summary>
    private static string Show(JsonElement? v) => v switch
    {
        null or { ValueKind: JsonValueKind.Null } => "—",
        { ValueKind: JsonValueKind.String } e => e.GetString() ?? "—",
        { } e => e.GetRawText(),
    };

    private static string Cell(string? value)
    {
        // Null and empty both become an empty field, so the export cannot tell a missing value
        // from a blank one.
        if (string.IsNullOrEmpty(value)) return "";
        // Changes reach this cell too: names only the tenant's own members typed, but a formula
        // here would execute in whoever opens the CSV.
        if (value[0] is '=' or '+' or '-' or '@' or '\t' or '\r') value = "'" + value;
        // Quoting is applied after the apostrophe prefix, so a value with both is quoted with the
        // prefix inside the quotes; embedded quotes are doubled.
        return value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0
            ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Dhaka is held as a fixed UTC+6 offset with no daylight rule; every civil-day boundary, the
    /// export's time column and the file name all derive from it.
    /// </summary>
    private static readonly TimeSpan Offset = TimeSpan.FromHours(6);
    private static readonly JsonSerializerOptions ReadJson = new() { PropertyNameCaseInsensitive = true };
    private static string? Str(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>One stored change, line or header. <see cref="ProductId"/> is null on headers.</summary>
    private sealed record StoredChange(
        string Type, Guid Id, string Op, string Label, Guid? ProductId,
        Dictionary<string, JsonElement?[]> Fields);

    private sealed record Stored(string? Method, string? Number, List<StoredChange>? Changes, bool More);
}
