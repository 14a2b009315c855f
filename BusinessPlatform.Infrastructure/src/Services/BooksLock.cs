using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

// Enforces the books lock at accounting write sites. The lock date and the
// business's local "today" are read once per DbContext and cached.
internal static class BooksLock
{
	// How many days past the business's local today an entry may be dated.
	internal const int FutureDays = 1;

	// One cached box per DbContext.
	private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<BusinessPlatform.Infrastructure.Persistence.AppDbContext, Box> Cache = [];

	private sealed class Box
	{
		public bool Read;
		public DateOnly? LockedUpTo;
		public DateOnly Today;
	}

	public static async Task<DateOnly?> LockedUpToAsync(BusinessPlatform.Infrastructure.Persistence.AppDbContext db, Guid businessId, CancellationToken ct)
	{
		// Cached per DbContext instance, so a lock changed elsewhere during this context's life is
		// not seen until Invalidate.
		var box = Cache.GetOrCreateValue(db);
		if (box.Read) return box.LockedUpTo;
		var r = await db.Businesses.IgnoreQueryFilters().AsNoTracking().Where(b => b.Id == businessId)
			.Select(b => new { b.BooksLockedUpTo, b.TimeZoneId })
			.FirstOrDefaultAsync(ct);
		box.LockedUpTo = r?.BooksLockedUpTo;
		// Today is fixed when the lock is first read and is not recomputed, so a long-lived
		// context keeps the same local date past midnight.
		box.Today = DateOnly.FromDateTime(BusinessClock.ToLocal(DateTimeOffset.UtcNow, r?.TimeZoneId).DateTime);
		box.Read = true;
		return box.LockedUpTo;
	}

	// Drops the cached lock for this context so the next read sees a new value.
	public static void Invalidate(BusinessPlatform.Infrastructure.Persistence.AppDbContext db) => Cache.Remove(db);

	public static async Task<BusinessPlatform.Application.Common.Error?> CheckAsync(BusinessPlatform.Infrastructure.Persistence.AppDbContext db, Guid businessId, DateOnly date, CancellationToken ct)
	{
		var lockedUpTo = await LockedUpToAsync(db, businessId, ct);
		// The business's local today is cached alongside the lock.
		if (Cache.TryGetValue(db, out var b) && date > b.Today.AddDays(FutureDays))
			return Application.Common.Error.Validation(
				$"তারিখটি ({date:dd MMM yyyy}) এখনও আসেনি, আগামীর তারিখে হিসাব লেখা যায় না। আজকের বা আগের তারিখ দিন। {date:dd MMM yyyy} has not come yet, and nothing can be recorded on a future date. Use today or an earlier date.");
		// The lock date itself is closed: an entry dated exactly on it is refused.
		return lockedUpTo is { } d && date <= d
			? Application.Common.Error.Conflict(
				$"The books are closed up to {d:dd MMM yyyy}, so nothing can be recorded on {date:dd MMM yyyy}. Use a later date, or reopen the period first.")
			: null;
	}

	// The date a reversal/correction actually posts on: locked -> today (the
	// entry date is closed, so a correction cannot backdate into it), unlocked
	// -> the original date.
	public static async Task<DateOnly> ReversalDateAsync(BusinessPlatform.Infrastructure.Persistence.AppDbContext db, Guid businessId, DateOnly original, DateOnly today, CancellationToken ct)
	{
		var lockedUpTo = await LockedUpToAsync(db, businessId, ct);
		return lockedUpTo is { } d && original <= d ? today : original;
	}

	// The date a balance-affecting cancel posts on: a past-dated cancel moves
	// to today once a cash count of the same account exists on or after its
	// date and was taken after the document was created; otherwise the lock
	// rule of ReversalDateAsync applies.
	public static async Task<DateOnly> CancelDateAsync(BusinessPlatform.Infrastructure.Persistence.AppDbContext db, Guid businessId, Guid financialAccountId, DateOnly date, DateTimeOffset createdAtUtc, DateOnly today, CancellationToken ct)
	{
		// A count created after the document means the balance was counted with it; backdating the
		// cancel would change that counted balance.
		if (date < today && await db.CashCounts.AsNoTracking()
				.AnyAsync(c => c.BusinessId == businessId && c.FinancialAccountId == financialAccountId
					&& c.Date >= date && c.CreatedAtUtc > createdAtUtc,
					ct))
			return today;
		return await ReversalDateAsync(db, businessId, date, today, ct);
	}

	// Batch form of CancelDateAsync for callers canceling many documents at
	// once: one read of the lock and one read of the relevant cash counts.
	// A null element means the document keeps its own date.
	public static async Task<DateOnly?[]> MovedCancelDatesAsync(BusinessPlatform.Infrastructure.Persistence.AppDbContext db, Guid businessId, IReadOnlyList<(Guid FinancialAccountId, DateOnly Date, DateTimeOffset CreatedAtUtc)> docs, DateOnly today, CancellationToken ct)
	{
		var result = new DateOnly?[docs.Count];
		if (docs.Count == 0) return result;
		var locked = await LockedUpToAsync(db, businessId, ct);
		// One query covers every account and the earliest date in the batch; each document is then
		// filtered in memory to its own account and date.
		var scoped = docs.Select(d => d.FinancialAccountId).Distinct().ToList();
		var from = docs.Min(d => d.Date);
		var counts = await db.CashCounts.AsNoTracking()
			.Where(c => c.BusinessId == businessId && scoped.Contains(c.FinancialAccountId) && c.Date >= from)
			.Select(c => new { c.FinancialAccountId, c.Date, c.CreatedAtUtc })
			.ToListAsync(ct);
		for (var i = 0; i < docs.Count; i++)
		{
			var d = docs[i];
			var drawerCounted = d.Date < today
				&& counts.Any(c => c.FinancialAccountId == d.FinancialAccountId && c.Date >= d.Date && c.CreatedAtUtc > d.CreatedAtUtc);
			// Skipped documents keep their own date, left as null.
			if (!drawerCounted
				&& !(locked is { } lu && d.Date <= lu))
				continue;
			// A document already dated today is left null, since moving it changes nothing.
			if (today != d.Date) result[i] = today;
		}
		return result;
	}
}
