using System.Globalization;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Sms;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// দিনশেষে মালিককে টাকার ছবি দেওয়ার নিয়ম — বিজনেসপ্রতি সেটিং দিয়ে চালানো।
/// নিয়মটা এখানে আছে, ওয়ার্কারে না — সরাসরি টেস্ট করার জন্য।
/// </summary>
public static class DayEndSummary
{
    // "false" হলে এই বিজনেসে বন্ধ।
    public const string EnabledKey = "owner.dayEndSummary";
    // সন্ধ্যার ছবির ঘণ্টা — যেমন "২১"।
    public const string HourKey = "owner.dayEndHour";
    public const string SmsKey = "owner.dayEndSms";
    public const int DefaultHour = 21;
    public const int FirstHour = 17;
    public const int LastHour = 23;
    // দুপুরের ছবির ঘণ্টা
    public const string MiddayHourKey = "owner.middayHour";
    public const string MiddayLastSentKey = "owner.middayLastSent";
    public const int MiddayFirstHour = 11;
    public const int MiddayLastHour = 16;
    public const string LastSentKey = "owner.dayEndLastSent"; // YYYY-MM-DD

    /// <summary>
    /// For example, 25 becomes 23 and 3 becomes 17, so a stored evening hour always lands inside
    /// the evening window.
    /// </summary>
    public static int ClampHour(int hour) => Math.Clamp(hour, FirstHour, LastHour);

    // দুপুরের ঘণ্টা — বসানো না থাকলে বা শূন্য/ঋণাত্মক হলে বন্ধ; সীমার বাইরের মান কাছের সীমায় নামানো হয়।
    public static int? MiddayHour(string? stored)
        => int.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out var hour) && hour > 0
            ? Math.Clamp(hour, MiddayFirstHour, MiddayLastHour)
            : null;

    public sealed record Due(Guid BusinessId, bool Sms);

    // দুপুরের ছবি আর সন্ধ্যের ছবি আলাদা ক্ষেত্র: একই দিনে দু-বার যেতে পারে, প্রতিটার নিজস্ব "আজ গেছে" আর নিজস্ব সময়ের জানালা।
    public enum Slot { Midday, Evening }

    // 1. চালু / ঘণ্টা / এসএমএস / দুপুরের ঘণ্টা সেটিংগুলো এক কোয়েরিতে টেনে বিজনেসপ্রতি সাজানো।
    // 2. এখন সেই ঘণ্টায় বা তার পরে পৌঁছেছে এমন সক্রিয় বিজনেসগুলো বাছা।
    // 3. তাদের মধ্যে যাদের আজকের মোহর আগেই বসানো, তাদের বাদ দেওয়া — একটাই কোয়েরিতে।
    public static async Task<List<Due>> DueAsync(
        AppDbContext db, DateOnly today, int hour, string dedupeKey, CancellationToken ct,
        Slot slot = Slot.Evening)
    {
        // নিজস্ব জানালার বাইরের ঘণ্টায় কিছুই পাঠানো হয় না
        if (slot == Slot.Midday ? hour < MiddayFirstHour || hour > MiddayLastHour : hour < FirstHour || hour > LastHour)
        {
            // The window check runs first, so hours outside a slot cost no database query.
            return [];
        }
        // Query filters are bypassed because this reads settings for every business at once.
        var rows = await db.BusinessSettings.AsNoTracking().IgnoreQueryFilters()
            .Where(s => s.Key == EnabledKey || s.Key == HourKey || s.Key == SmsKey || s.Key == MiddayHourKey)
            .Select(s => new { s.BusinessId, s.Key, s.Value })
            .ToListAsync(ct);
        // A business with no settings rows never appears in this lookup. That is why later checks
        // use Contains or GetValueOrDefault rather than the lookup itself.
        var byBusiness = rows.ToLookup(r => r.BusinessId);
        // 'false' স্পষ্ট বন্ধ বোঝায় — বাকি সব = চালু
        var off = byBusiness.Where(g => g.Any(r => r.Key == EnabledKey && string.Equals(r.Value, "false", StringComparison.OrdinalIgnoreCase))).Select(g => g.Key).ToHashSet();
        // ঘণ্টা সেটিংয়ে নেই বা পড়া যাচ্ছে না — ডিফল্ট ঘণ্টা ধরা হবে
        var hourOf = byBusiness.ToDictionary(
            g => g.Key,
            g => int.TryParse(g.FirstOrDefault(r => r.Key == HourKey)?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var h)
                ? ClampHour(h)
                : DefaultHour);
        // দুপুরের ঘণ্টা বসানো না থাকলেই বন্ধ (MiddayHour)
        var middayOf = byBusiness
            .Select(g => (BusinessId: g.Key, Hour: MiddayHour(g.FirstOrDefault(r => r.Key == MiddayHourKey)?.Value)))
            .Where(x => x.Hour.HasValue)
            .ToDictionary(x => x.BusinessId, x => x.Hour!.Value);
        // SMS is opt-in: only an explicit "true" (any case) turns it on, unlike EnabledKey, which
        // is on unless "false".
        var sms = byBusiness.Where(g => g.Any(r => r.Key == SmsKey && string.Equals(r.Value, "true", StringComparison.OrdinalIgnoreCase))).Select(g => g.Key).ToHashSet();
        // দুপুরের বেলায় শুধু যাদের দুপুরের ঘণ্টা বসানো
        var middayIds = middayOf.Keys.ToList();

        var active = await db.Businesses.AsNoTracking().IgnoreQueryFilters()
            .Where(b => b.IsActive && !b.IsDeleted && (slot == Slot.Evening || middayIds.Contains(b.Id)))
            .Select(b => b.Id)
            .ToListAsync(ct);
        // The midday lookup by indexer cannot miss. For the midday slot, active was already
        // limited to ids present in middayOf. Evening falls back to DefaultHour for businesses
        // with no hour row at all.
        var due = active.Where(id => !off.Contains(id)
            && (slot == Slot.Evening ? hourOf.GetValueOrDefault(id, DefaultHour) <= hour : middayOf[id] <= hour)).ToList();
        if (due.Count == 0)
        {
            return [];
        }

        // This must match the yyyy-MM-dd text ClaimAsync writes, or the sent check never matches.
        var day = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var sentKey = LastSentKeyOf(slot);
        // This checks only the due ids, and only against this slot's key. A midday mark never
        // hides the evening summary.
        var sent = await db.BusinessSettings.AsNoTracking().IgnoreQueryFilters()
            .Where(s => s.Key == sentKey && s.Value == day && due.Contains(s.BusinessId))
            .Select(s => s.BusinessId)
            .ToListAsync(ct);
        var sentSet = sent.ToHashSet();

        return due.Where(id => !sentSet.Contains(id)).Select(id => new Due(id, sms.Contains(id))).ToList();
    }

    // পাঠানোর আগেই আজকের মোহরটা ডিবিতে বসানো — যাতে একই দিনে একই বেলার ছবি দু-বার না যায়।
    // true = এই চালাতেই ধরা গেছে — false = অন্য কেউ আগেই সেই দিনটা ধরে নিয়েছে।
    // প্রতি বেলার নিজস্ব চিহ্ন (Slot) — দুপুরেরটা সন্ধ্যার চিহ্ন ছোঁয় না।
    public static async Task<bool> ClaimAsync(AppDbContext db, Guid businessId, DateOnly today, CancellationToken ct, Slot slot = Slot.Evening)
    {
        // Claiming takes two steps. The insert guarantees a row exists, relying on the unique
        // (BusinessId, Key) pair. The conditional update then changes it to today for exactly one
        // caller. A second run on the same day finds the value already equal to today, updates 0
        // rows and gets false.
        var day = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var key = LastSentKeyOf(slot);
        // প্রথম ধাপ — সারিটা না থাকলে খালি মান দিয়ে বসানো (UNIQUE (BusinessId, Key)); থাকলে কিছুই না
        await db.Database.ExecuteSqlInterpolatedAsync(
            $"""
            INSERT INTO business_settings ("Id", "BusinessId", "Key", "Value", "CreatedAtUtc", "CreatedByUserId")
               VALUES ({Guid.CreateVersion7()}, {businessId}, {key}, '', {DateTimeOffset.UtcNow}, {Guid.Empty})
               ON CONFLICT ("BusinessId", "Key") DO NOTHING
            """, ct);
        // দ্বিতীয় ধাপ — মান আজকের না হলে আজকের করা; ১ সারি বদলালে এই চালাই দিনটা ধরেছে
        return await db.BusinessSettings.IgnoreQueryFilters()
            .Where(s => s.BusinessId == businessId && s.Key == key && s.Value != day)
            .ExecuteUpdateAsync(u => u
                .SetProperty(s => s.Value, day)
                .SetProperty(s => s.UpdatedAtUtc, DateTimeOffset.UtcNow), ct) == 1;
    }

    private static string LastSentKeyOf(Slot slot) => slot == Slot.Midday ? MiddayLastSentKey : LastSentKey;

    /// <summary>
    /// HadActivity treats collections below 0.005 as none. Any drawer left in the list already
    /// passed the gap threshold.
    /// </summary>
    public sealed record Figures(
        Guid BusinessId,
        decimal Sales,
        int Bills,
        decimal Profit,
        decimal CashInHand,
        decimal DuesCollected,
        IReadOnlyList<(string Drawer, decimal Difference)> Drawers)
    {
        // আজ বিল, আদায় বা ড্রয়ারের গরমিল কিছুই না থাকলে পাঠানোর দরকার নেই
        public bool HadActivity => Bills > 0 || DuesCollected > 0.005m || Drawers.Count > 0;
    }

    /// <summary>
    /// আজ এখন পর্যন্ত বিজনেসপ্রতি বিক্রি (ফেরত বাদে), বিলের সংখ্যা, লাভ, হাতে ক্যাশ, বাকি আদায় আর ড্রয়ারের গরমিল —
    /// সব বিজনেস একসাথে, প্রতিটা হিসাবের জন্য একটা কোয়েরি।
    /// </summary>
    public static async Task<List<Figures>> FiguresAsync(AppDbContext db, IReadOnlyCollection<Guid> ids, DateOnly today, CancellationToken ct)
    {
        // The ids are materialised once so every query below gets the same list for its Contains
        // filter.
        var idList = ids.ToList();
        // This filter is reused by both the sales and profit queries. Drafts, cancelled bills
        // and other days are excluded from both.
        var earnedToday = db.SalesInvoices.AsNoTracking().IgnoreQueryFilters()
            .Where(b => idList.Contains(b.BusinessId) && b.Status != DocumentStatus.Draft
                     && b.Status != DocumentStatus.Cancelled && b.Date == today);
        var sales = await earnedToday.GroupBy(b => b.BusinessId)
            .Select(g => new { BusinessId = g.Key, Amount = g.Sum(b => b.GrandTotal), Bills = g.Count() })
            .ToDictionaryAsync(x => x.BusinessId, ct);
        // একই দিনের ফেরত — বিক্রির হিসাব থেকে বাদ যায়
        var returns = await db.SalesReturns.AsNoTracking().IgnoreQueryFilters()
            .Where(r => idList.Contains(r.BusinessId) && r.Date == today
                     && r.Status != DocumentStatus.Draft && r.Status != DocumentStatus.Cancelled)
            .GroupBy(r => r.BusinessId)
            .Select(g => new { g.Key, Amount = g.Sum(r => r.GrandTotal) })
            .ToDictionaryAsync(x => x.Key, x => x.Amount, ct);
        // Profit is the day's bills less the cost of the goods they issued.
        var profit = await earnedToday.GroupBy(b => b.BusinessId)
            .Select(g => new { g.Key, Net = g.Sum(b => b.GrandTotal - b.CogsTotal) })
            .ToDictionaryAsync(x => x.Key, x => x.Net, ct);

        // Cash in hand: what the active cash accounts hold now.
        var cash = await db.FinancialAccounts.AsNoTracking().IgnoreQueryFilters()
            .Where(a => idList.Contains(a.BusinessId) && a.IsActive && !a.IsDeleted && a.Type == FinancialAccountType.Cash)
            .GroupBy(a => a.BusinessId)
            .Select(g => new { BusinessId = g.Key, Amount = g.Sum(a => a.CurrentBalance) })
            .ToDictionaryAsync(x => x.BusinessId, x => x.Amount, ct);
        // Dues collected: money received today against bills of earlier days.
        var collected = await (
            from al in db.PaymentAllocations.AsNoTracking().IgnoreQueryFilters()
            join p in db.Payments.AsNoTracking().IgnoreQueryFilters() on al.PaymentId equals p.Id
            join i in db.SalesInvoices.AsNoTracking().IgnoreQueryFilters() on al.TargetDocumentId equals i.Id
            where idList.Contains(p.BusinessId) && al.TargetType == AllocationTargetType.SalesInvoice
                  && p.Direction == PaymentDirection.In && p.Date == today && p.Status != DocumentStatus.Cancelled
                  && i.Date < today
            group al by p.BusinessId into g
            select new { BusinessId = g.Key, Amount = g.Sum(x => x.AllocatedAmount) })
            .ToDictionaryAsync(x => x.BusinessId, x => x.Amount, ct);

        // হিসাব-করা ড্রয়ার — আজকের গণনা, ড্রয়ারপ্রতি
        var drawerRows = await (
            from c in db.CashCounts.AsNoTracking().IgnoreQueryFilters()
            join a in db.FinancialAccounts.AsNoTracking().IgnoreQueryFilters() on c.FinancialAccountId equals a.Id
            where idList.Contains(c.BusinessId) && c.Date == today && a.Type == FinancialAccountType.Cash
            select new
            {
                c.BusinessId, a.Name,
                Count = new DrawerGaps.Count(c.FinancialAccountId, c.CreatedByUserId, c.CreatedAtUtc, c.Difference,
                    c.AdjustmentPaymentId != null || c.AdjustmentAgentTxnId != null
                    || (c.Note != null && c.Note.StartsWith("Shift ") && c.Note.EndsWith(" close")))
            })
            .ToListAsync(ct);
        // Per drawer, gaps are summed through DrawerGaps. Gaps within half a paisa of zero, for
        // example 0.004, are dropped as noise.
        var drawers = drawerRows
            .GroupBy(x => (x.BusinessId, x.Count.FinancialAccountId))
            .Select(g => (BusinessId: g.Key.BusinessId, Name: g.First().Name, Difference: DrawerGaps.Select(g.Select(x => x.Count)).Sum(x => x.Difference)))
            .Where(x => Math.Abs(x.Difference) > 0.005m)
            .ToLookup(x => x.BusinessId, x => (x.Name, x.Difference));

        // The output follows the order of ids, with one entry per id. Businesses with no rows in a
        // query get 0 or an empty drawer list.
        return idList.Select(id => new
        {
            id,
            figs = new Figures(
                id,
                (sales.TryGetValue(id, out var s) ? s.Amount : 0m) - returns.GetValueOrDefault(id),
                sales.TryGetValue(id, out var cnt) ? cnt.Bills : 0,
                profit.GetValueOrDefault(id),
                cash.GetValueOrDefault(id),
                collected.GetValueOrDefault(id),
                drawers[id].ToList())
        }).Select(x => x.figs).ToList();
    }

    // অ্যাপের নোটিফিকেশনের শিরোনাম আর বডি — প্রতিটা গরমিল-ড্রয়ার আলাদা করে।
    public static (string Title, string Body) Text(Figures f, Slot slot = Slot.Evening)
    {
        var parts = new List<string>
        {
            $"বিক্রি {Tk(f.Sales)} ({Num(f.Bills)}টি বিল)",
            f.Profit < 0 ? "লোকসান " + Tk(-f.Profit) : "লাভ " + Tk(f.Profit),
            "হাতে ক্যাশ " + Tk(f.CashInHand),
            "বাকি আদায় " + Tk(f.DuesCollected),
        };
        // A negative difference means the drawer was short ("কম"), and a positive one means it was
        // over ("বেশি").
        parts.AddRange(f.Drawers.Select(d => d.Difference < 0 ? $"{d.Drawer} {Tk(-d.Difference)} কম" : $"{d.Drawer} {Tk(d.Difference)} বেশি"));
        return (slot == Slot.Midday ? "দুপুর পর্যন্ত আজকের হিসাব" : "আজকের হিসাব", string.Join(" · ", parts));
    }

    // এসএমএস — maxParts সেগমেন্টের মধ্যে রাখা; ৳০.৫-এর কম ড্রয়ার-গরমিল বাদ।
    public static string SmsText(Figures f, Slot slot = Slot.Evening, int maxParts = 2)
    {
        var head = new List<string>
        {
            (slot == Slot.Midday ? "দুপুর পর্যন্ত" : "আজ") + ": বিক্রি " + Tk(f.Sales),
            f.Profit < 0 ? "লোকসান " + Tk(-f.Profit) : "লাভ " + Tk(f.Profit),
            "ক্যাশ " + Tk(f.CashInHand),
            "বাকি আদায় " + Tk(f.DuesCollected),
        };
        var body = string.Join(", ", head);
        // SMS uses a coarser cutoff than the app text. A gap of 0.3 shows in the app but not in
        // the SMS.
        var drawers = f.Drawers.Where(d => Math.Abs(d.Difference) >= 0.5m).ToList();
        for (var i = 0; i < drawers.Count; i++)
        {
            var d = drawers[i];
            var part = d.Difference < 0 ? $"{d.Drawer} {Tk(-d.Difference)} কম" : $"{d.Drawer} {Tk(d.Difference)} বেশি";
            // The first drawer opens the list with ". ড্রয়ার: ", and later ones join with commas.
            var candidate = body + (i == 0 ? ". ড্রয়ার: " : ", ") + part;
            // Drawers are added only while the text fits in maxParts segments. The first drawer
            // that would overflow stops the loop.
            if (SmsSegments.Count(candidate) > maxParts)
            {
                // বাকি ড্রয়ারগুলো শুধু গুনে অ্যাপে দেখতে বলা; তাও না ধরলে ড্রয়ার বাদ
                var rest = drawers.Count - i;
                var summary = body + (i == 0 ? ". " : ", ") + "ড্রয়ারে " + Num(rest) + "টিতে কম-বেশি আছে, অ্যাপে দেখুন";
                // If even the short count overflows, the SMS goes without any drawer mention.
                return SmsSegments.Count(summary) > maxParts ? body : summary;
            }
            body = candidate;
        }
        return body;
    }

    /// <summary>
    /// Amounts are whole taka, rounded away from zero, with invariant grouping. For example, 1234.5
    /// gives "৳1,235" and -2.5 rounds to -3.
    /// </summary>
    private static string Tk(decimal amount) => "৳" + decimal.Round(amount, 0, MidpointRounding.AwayFromZero).ToString("N0", CultureInfo.InvariantCulture);
    private static string Num(int n) => n.ToString(CultureInfo.InvariantCulture);
}
