using System.Collections.Concurrent;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Application.Public;
using BusinessPlatform.Desktop.Licensing;
using BusinessPlatform.Desktop.Sync;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Desktop.Cloud;

/// <summary>
/// Lets a desktop PC say "this invoice has a Cytanex-cached page".
///
/// <para>The link is <i>discovered</i>: Cytanex Cloud is asked once per invoice about to have a link
/// printed on it. A token that was found is remembered for the life of the process.</para>
///
/// <para>Deliberately defensive: every failure path answers <c>null</c> and changes nothing. A link that
/// appears a beat late, on the next print, is the worst case; a slow or dead internet must never make
/// printing an invoice hang.</para>
/// </summary>
public sealed class DesktopCloudInvoiceLinks : IInvoiceLinkSource
{
    /// <summary>
    /// Tokens found are kept per business and invoice for the life of the process; both
    /// dictionaries are static, so every instance shares them across threads.
    /// </summary>
    private static readonly ConcurrentDictionary<(Guid Business, Guid Invoice), string> Known = new();

    /// <summary>An invoice Cloud has no copy of is asked about again only after five minutes, so that
    /// repeated prints of such an invoice do not each become a request.</summary>
    private static readonly ConcurrentDictionary<(Guid Business, Guid Invoice), DateTimeOffset> Refused = new();

    private readonly AppDbContext _db;
    private readonly DesktopSyncStore _store;
    private readonly DesktopCloudSession _session;
    private readonly CloudClient _cloud;
    private readonly DesktopLicenseManager _licenses;

    public DesktopCloudInvoiceLinks(
        AppDbContext db,
        DesktopSyncStore store,
        DesktopCloudSession session,
        CloudClient cloud,
        DesktopLicenseManager licenses)
    {
        _db = db;
        _store = store;
        _session = session;
        _cloud = cloud;
        _licenses = licenses;
    }

    public async Task<string?> TokenForAsync(Guid invoiceId, CancellationToken ct)
    {
        var businessId = _db.CurrentBusinessId;
        if (businessId == Guid.Empty)
        {
            return null;
        }

        var key = (businessId, invoiceId);
        if (Known.TryGetValue(key, out var known))
        {
            return known;
        }

        // Refused holds the time a retry is allowed, not when the question was asked; once that
        // time passes the invoice is asked about again.
        if (Refused.TryGetValue(key, out var askedAt) && askedAt > DateTimeOffset.UtcNow)
        {
            return null;
        }

        // Only a licensed PC with Cloud sync and an active, healthy link asks at all.
        var proof = _licenses.Token;
        if (proof is null)
        {
            return null;
        }

        var licence = _licenses.Current;
        if (licence is not { IsValid: true, Claims: { } claims }
            || !claims.HasCloudService("cloudSync", DateTimeOffset.UtcNow))
        {
            return null;
        }

        // Only the first link for the current business counts; any failure streak on it, even one,
        // keeps this off the network.
        var link = (await _store.LinksAsync(ct)).FirstOrDefault(l => l.BusinessId == businessId);
        if (link is null || link.State != "active" || link.ConsecutiveFailures > 0)
        {
            return null;
        }

        // Deliberately tight: this sits on the print/PDF path, so a slow answer must not hold it up.
        using var quick = CancellationTokenSource.CreateLinkedTokenSource(ct);
        quick.CancelAfter(TimeSpan.FromMilliseconds(1500));

        try
        {
            // Uses only an already valid access token and never refreshes, so printing never waits
            // on the session gate or a sign-in round trip.
            var access = _session.FreshAccessToken();
            if (access is null)
            {
                return null;
            }

            var result = await _cloud.InvoiceLinksAsync(
                access,
                proof,
                new DesktopInvoiceLinksInput(businessId, [invoiceId]),
                quick.Token);

            if (!result.Ok)
            {
                // Offline, rejected, or malformed: all the same here — no token, and the printout simply
                // has no link until the next print tries again.
                return null;
            }

            // A successful answer that leaves this invoice out is taken as Cloud having no copy,
            // and the question is held off for five minutes.
            var found = result.Value?.FirstOrDefault(l => l.InvoiceId == invoiceId);
            if (found is null)
            {
                Refused[key] = DateTimeOffset.UtcNow.AddMinutes(5);
                return null;
            }

            // A crude bound on memory: past 5000 entries everything is dropped and later prints
            // simply ask again.
            if (Known.Count > 5000)
            {
                Known.Clear();
            }

            Known[key] = found.Token;
            return found.Token;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Our own short timeout firing reads as "no link". The caller's token is the only one that
            // means "stop", and it is not the one tripped here.
            return null;
        }
    }
}
