using System.Net;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Common;

/// <summary>
/// The set of IP addresses and networks the API turns away with a 403.
/// The middleware asks it once per request, so it keeps a snapshot in memory.
/// A few seconds of staleness after a ban changes is acceptable, so instead
/// of a change message bus there is a cheap periodic refresh.
/// </summary>
/// <remarks>
/// ReloadAsync forces a refresh; otherwise the list is driven by the
/// one-minute stale check below.
/// </remarks>
public sealed class IpBanList
{
    /// <summary>
    /// Exact host addresses go in the hash set for a constant-time lookup; only real networks are
    /// scanned one by one.
    /// </summary>
    private sealed record Snapshot(HashSet<IPAddress> Singles, IPNetwork[] Ranges)
    {
        /// <summary>Nothing matches, so traffic passes until the first load says otherwise.</summary>
        public static readonly Snapshot Empty = new(new HashSet<IPAddress>(), Array.Empty<IPNetwork>());
    }

    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<IpBanList> _log;

    /// <summary>
    /// Compared against Environment.TickCount64 differences, so a clock change on the host does not
    /// shift the refresh window.
    /// </summary>
    private const long RefreshMs = 60_000;

    // Swapped wholesale. A reload builds a new Snapshot and assigns it, so a
    // request in flight keeps the snapshot it started with.
    private volatile Snapshot _snapshot;

    /// <summary>Environment.TickCount64 of the last completed load; paired
    /// with the volatile snapshot it tells a request whether to refresh
    /// instead of hitting the database per request.</summary>
    private long _loadedAt;
    /// <summary>
    /// 1 while a load is running, 0 otherwise; the compare-exchange in IsBanned lets only one
    /// request start a background reload per stale window.
    /// </summary>
    private int _loading;

    public IpBanList(IServiceScopeFactory scopes, ILogger<IpBanList> log)
    {
        _scopes = scopes;
        _log = log;
        _snapshot = Snapshot.Empty;
        _loadedAt = long.MinValue / 2; // stale by far, so the first request loads
    }

    /// <summary>
    /// Whether this client is banned. Deliberately not async and called once
    /// per request from the middleware: it reads the snapshot and never
    /// touches the database, except when the snapshot is older than
    /// <see cref="RefreshMs"/> — then one request kicks off a background
    /// reload while every other request keeps using the current snapshot.
    /// </summary>
    public bool IsBanned(IPAddress? ip)
    {
        // Until a load completes, _loadedAt stays where it was, and the flag keeps other requests
        // from starting a duplicate load.
        if (Environment.TickCount64 - Interlocked.Read(ref _loadedAt) > RefreshMs
            && Interlocked.CompareExchange(ref _loading, 1, 0) == 0)
        {
            // Fire and forget, so the request that noticed staleness is not held up by the query;
            // ReloadCoreAsync releases the flag itself.
            _ = Task.Run(() => ReloadCoreAsync(CancellationToken.None));
        }

        // Read the volatile field once so all checks below use the same snapshot even if a reload
        // swaps it meanwhile.
        var snapshot = _snapshot;
        // A null address, as on a connection with no remote endpoint, is never banned.
        if (ip is null || (snapshot.Singles.Count == 0 && snapshot.Ranges.Length == 0))
        {
            return false;
        }

        // A v4 client on a dual-stack socket shows up as ::ffff:a.b.c.d, which
        // would slip past a v4 entry, so fold it back first.
        if (ip.IsIPv4MappedToIPv6)
        {
            ip = ip.MapToIPv4();
        }

        if (snapshot.Singles.Contains(ip))
        {
            return true;
        }

        foreach (var range in snapshot.Ranges)
        {
            if (range.Contains(ip))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Loads live bans from <c>ip_ban</c>. Replaces everything on success.
    /// On failure the previous snapshot stays: a database blip should not let
    /// every banned address straight back in.
    /// </summary>
    public Task ReloadAsync(CancellationToken ct)
    {
        // Taken unconditionally, so a forced reload may run alongside a triggered one; the later
        // one to finish wins the snapshot.
        Interlocked.Exchange(ref _loading, 1);
        return ReloadCoreAsync(ct);
    }

    /// <summary>
    /// The actual load; assumes the caller holds the _loading flag (either
    /// ReloadAsync or the stale-check trigger in IsBanned). Releases it when
    /// finished so the next stale window may trigger another reload.
    /// </summary>
    private async Task ReloadCoreAsync(CancellationToken ct)
    {
        try
        {
            using var scope = _scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // Bans expiring exactly now are already lifted, because the filter uses a strict
            // greater-than.
            var now = DateTimeOffset.UtcNow;

            var cidrs = await db.IpBans.AsNoTracking()
                .Where(b => b.ExpiresAtUtc == null || b.ExpiresAtUtc > now)
                .Select(b => b.Cidr)
                .ToListAsync(ct);

            var singles = new HashSet<IPAddress>();
            var ranges = new List<IPNetwork>();

            foreach (var cidr in cidrs)
            {
                // Rows that do not parse are skipped, so one bad entry never drops the rest of the
                // list.
                if (!IpBanRules.TryParse(cidr, out var network, out _))
                {
                    continue;
                }

                // A host address is a /32 or /128, which satisfies every
                // effective prefix length, so "did it keep its host bits" is
                // the whole test.
                if (IpBanRules.Format(network) == network.BaseAddress.ToString())
                {
                    singles.Add(network.BaseAddress);
                }
                else
                {
                    ranges.Add(network);
                }
            }

            _snapshot = new Snapshot(singles, ranges.ToArray());
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Could not reload the IP ban list; the previous list stays in force.");
        }
        finally
        {
            // Set even after a failure, so a database outage costs one attempt per minute rather
            // than one per request.
            Interlocked.Exchange(ref _loadedAt, Environment.TickCount64);
            Interlocked.Exchange(ref _loading, 0);
        }
    }
}
