using System.Text.Json;

namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// Records that a sync found both on this desktop and in the cloud, and that nothing could settle by
/// itself. The lists are kept per business so a page can show them later and act on a person's choice.
/// </summary>
public sealed class DuplicateReviews
{
    private readonly DesktopSyncStore accountant;

    public DuplicateReviews(DesktopSyncStore store)
    {
        accountant = store;
    }

    private const string IndexKey = "dup_review_index";

    public static string ReviewKey(Guid businessId) => "dup_review:" + businessId.ToString("N");

    /// <summary>
    /// The business's list, or null when it has none outstanding. Kept as JSON because a list settled is
    /// removed whole.
    /// </summary>
    public async Task<DuplicateReview?> ReviewAsync(Guid businessId, CancellationToken ct)
    {
        var raw = await accountant.GetMetaAsync(ReviewKey(businessId), ct);
        // A missing or empty setting means nothing is outstanding; unreadable JSON is treated the
        // same way instead of failing the page.
        if (string.IsNullOrEmpty(raw)) return null;
        try
        {
            return JsonSerializer.Deserialize<DuplicateReview>(raw);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Every list still outstanding.</summary>
    public async Task<IReadOnlyList<DuplicateReview>> ReviewsAsync(CancellationToken ct)
    {
        var lists = new List<DuplicateReview>();
        foreach (var id in await IndexAsync(ct))
        {
            var review = await ReviewAsync(id, ct);
            // Stored lists with nothing left are skipped, so the page shows only lists that still
            // ask something.
            if (review != null && (review.Pairs.Count > 0 || review.Waiting is { Count: > 0 })) lists.Add(review);
        }

        return lists;
    }

    /// <summary>The businesses that have a list outstanding, as one setting.</summary>
    private async Task<HashSet<Guid>> IndexAsync(CancellationToken ct) =>
        ((await accountant.GetMetaAsync(IndexKey, ct)) ?? "")
        .Split(',', StringSplitOptions.RemoveEmptyEntries)
        .Select(x => Guid.TryParse(x, out var g) ? g : Guid.Empty)
        .Where(g => g != Guid.Empty).ToHashSet();

    /// <summary>Keep, or withdraw, this business's list; a list with no pairs and no waiting cancels is removed from the index.</summary>
    public async Task SaveAsync(Guid businessId, IReadOnlyList<BusinessPlatform.Application.Desktop.DesktopMergeDuplicate> pairs,
        IReadOnlyList<WaitingCancel>? waiting = null)
    {
        // When no waiting list is passed, the one already stored is kept, so saving pairs alone
        // never drops pending cloud cancels.
        waiting ??= (await ReviewAsync(businessId, CancellationToken.None))?.Waiting ?? [];
        var index = await IndexAsync(CancellationToken.None);
        if (pairs.Count == 0 && waiting.Count == 0)
        {
            await accountant.DeleteMetaAsync(ReviewKey(businessId), CancellationToken.None);
            index.Remove(businessId);
        }
        else
        {
            await accountant.SetMetaAsync(ReviewKey(businessId),
                JsonSerializer.Serialize(new DuplicateReview(businessId, DateTimeOffset.UtcNow, pairs, waiting)), CancellationToken.None);
            index.Add(businessId);
        }

        // The index is rewritten on every save, even when the list itself was unchanged, so it
        // always matches which lists exist.
        await accountant.SetMetaAsync(IndexKey, string.Join(',', index), CancellationToken.None);
    }

    /// <summary>
    /// Act on a decision per pair. Keeping the cloud copy cancels the desktop copy before the merge; keeping
    /// the desktop copy cancels the cloud copy after the merge; "both" settles nothing.
    /// </summary>
    public async Task<ResolveOutcome> ResolveAsync(Guid businessId, IReadOnlyList<DuplicateDecision> decisions,
        Func<Task<string?>> checkAgain, Func<Task<MergeOutcome>> merge,
        Func<Guid, string, Guid, string, Task<CancelAnswer>> cancel, CancellationToken ct)
    {
        // Only the last decision for a pair counts, so sending the same pair twice lets the later
        // choice win.
        var byPair = decisions.GroupBy(d => (d.DeviceId, d.CloudId)).ToDictionary(g => g.Key, g => g.Last());
        if (byPair.Values.Any(d => d.Keep is not ("cloud" or "device" or "both")))
            return new ResolveOutcome(false, "Choose which copy stays for every record in the list, then try again.", null, []);
        var recheck = await checkAgain();    // the cloud may have been asked again since the page was opened, and those lists can differ
        if (recheck != null) return new ResolveOutcome(false, recheck, null, []);
        // Load the review again AFTER the awaits above (another device may cancel a pair), so the final save overwrites the current screenful, not the earlier one.
        var review = await ReviewAsync(businessId, ct) ?? new DuplicateReview(businessId, DateTimeOffset.UtcNow, [], null);
        // The decisions must cover exactly the pairs on the list as it now stands; an extra or a
        // missing pair refuses the whole call.
        if (!review.Pairs.Select(p => (p.DeviceId, p.CloudId)).ToHashSet().SetEquals(byPair.Keys))
            return new ResolveOutcome(false, "The list changed since you looked (something was typed or cancelled meanwhile). Check the new list and try again.", null, []);

        var pairs = review.Pairs.Select(p => (p, keep: byPair[(p.DeviceId, p.CloudId)].Keep)).ToList();

        var refused = new List<string>();
        var left = new List<BusinessPlatform.Application.Desktop.DesktopMergeDuplicate>();   // what stays a question on the list
        foreach (var (p, _) in pairs.Where(x => x.keep == "cloud"))
        {
            var answer = await cancel(businessId, p.Table, p.DeviceId, "Typed twice; the copy kept is " + p.Cloud.Number + " (from Cytanex Cloud)");
            if (!answer.Done)
            {
                refused.Add(p.Device.Number + ": " + (answer.Error ?? "not found on this computer"));
                left.Add(p);
            }
        }

        // One refused desktop cancel stops everything before the merge; the refused pairs and all
        // pairs not kept as "cloud" are saved back as open questions.
        if (left.Count > 0)
        {
            await SaveAsync(businessId, [.. left, .. pairs.Where(x => x.keep != "cloud").Select(x => x.p)]);
            return new ResolveOutcome(false,
                "Some copies could not be cancelled on this computer, so nothing was merged. Settle them (or mark them as different records) and try again.", null, refused);
        }

        // The decision is kept from here: if the merge refuses, the person is no longer asked again on every sync.
        var waiting = (review.Waiting ?? []).Concat(pairs.Where(x => x.keep == "device")
            .Select(x => new WaitingCancel(x.p.Table, x.p.CloudId, x.p.Cloud.Number, x.p.Device.Number, null))).ToList();
        // Pairs are cleared and the "device" choices become waiting cancels before the merge, so a
        // failed merge still keeps the decisions.
        await SaveAsync(businessId, [], waiting);

        var merged = await merge();
        if (!merged.Ok) return new ResolveOutcome(false, merged.Error, merged, refused);
        // The cloud copies can only be cancelled once the merge has brought them to this computer.
        refused.AddRange(await RunWaitingCancelsAsync(businessId, cancel));
        return new ResolveOutcome(refused.Count == 0,
            refused.Count == 0 ? null : "Merged. Some of the cloud's copies could not be cancelled here yet; they stay on the list: " + string.Join("; ", refused),
            merged, refused);
    }

    // Cancels the cloud copies whose decisions were kept before a merge; what is still refused stays on the list.
    public async Task<IReadOnlyList<string>> RunWaitingCancelsAsync(Guid businessId,
        Func<Guid, string, Guid, string, Task<CancelAnswer>> cancel)
    {
        var review = await ReviewAsync(businessId, CancellationToken.None);
        if (review is not { Waiting.Count: > 0 }) return [];
        var still = new List<WaitingCancel>();
        var refused = new List<string>();
        foreach (var w in review.Waiting)
        {
            var answer = await cancel(businessId, w.Table, w.Id, "Typed twice; the copy kept is " + w.KeptNumber + " (from this computer)");
            if (!answer.Done)
            {
                // A copy that is missing here is told to merge again, because it may simply not
                // have arrived yet.
                var why = answer.Missing ? "not on this computer yet; merge again" : answer.Error ?? "refused";
                // The record can arrive after the merge, so it asks again.
                still.Add(w with { Error = why });
                refused.Add(w.Number + ": " + why);
            }
        }

        // The pairs are left as they are and only the waiting list is replaced by the cancels
        // still refused; an empty result withdraws the list.
        await SaveAsync(businessId, review.Pairs, still);
        return refused;
    }
}
