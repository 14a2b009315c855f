/*
 * Turns buyer phone numbers into new customer Party rows and summarizes consignments per courier
 * over a date range. ConvertBuyersAsync cleans and caps the phones, skips those already stored as
 * a party, loads buyer profiles and saves the named ones in a single SaveChanges call.
 * CouriersAsync groups the InRange consignments by courier in the query and computes the delivery
 * rate in memory.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Courier;
using BusinessPlatform.Application.Parties;
using BusinessPlatform.Domain.Courier;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// fCommerce metrics: per-courier and per-district consignment breakdowns,
/// plus buyer conversion into customers.
/// </summary>
public sealed partial class FCommerceAnalyticsService : IFCommerceAnalyticsService
{
    /// <summary>
    /// Limit on distinct phones per request.
    /// </summary>
    private const int MaxConvert = 200;

    /// <summary>Create real <see cref="Party"/> customers from buyer profiles. Idempotent per phone.</summary>
    public async Task<Result<ConvertBuyersResult>> ConvertBuyersAsync(
        ConvertBuyersRequest input, CancellationToken ct)
    {
        // Blank entries are dropped and the rest trimmed before Distinct. Taking one more than the
        // cap is enough for the count check below to detect overflow.
        var phones = (input.Phones ?? Array.Empty<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim())
            .Distinct()
            .Take(MaxConvert + 1)
            .ToList();

        if (phones.Count == 0)
            return Error.Validation("No phone numbers to convert.");
        // For example, 250 distinct phones leave 201 in the list, so the request is rejected and
        // nothing is written.
        if (phones.Count > MaxConvert)
            return Error.Validation($"Convert at most {MaxConvert} buyers at once.");

        // Skip buyers that already exist as a Party (match raw OR normalized phone,
        // so a rephrased number is not double-converted).
        var normalizedAll = phones
            .Select(PartyPhone.Normalize).OfType<string>().Distinct().ToList();

        // Both phone columns are fetched so that either a raw or a normalized input can be found
        // in the key set.
        var existing = await _db.Parties.AsNoTracking()
            .Where(p => phones.Contains(p.Phone)
                || (p.PhoneNormalized != null && normalizedAll.Contains(p.PhoneNormalized)))
            .Select(p => new { p.Phone, p.PhoneNormalized })
            .ToListAsync(ct);
        var existingKeys = existing
            .SelectMany(p => new[] { p.Phone, p.PhoneNormalized })
            .OfType<string>()
            .ToHashSet();

        var skipped = 0;
        var toCreate = new List<string>();
        var seen = new HashSet<string>();
        foreach (var phone in phones)
        {
            var norm = PartyPhone.Normalize(phone);
            // A phone counts as existing when its raw form or its normalized form matches a stored
            // key.
            if (existingKeys.Contains(phone) || (norm != null && existingKeys.Contains(norm)))
            { skipped++; continue; }
            // When two inputs normalize to the same value, only the first is kept. Later ones are
            // counted in neither skip total.
            if (!seen.Add(norm ?? phone)) continue; // duplicate within the same request
            toCreate.Add(phone);
        }

        // Find each buyer's latest known profile.
        var profiles = await LoadBuyerProfilesAsync(toCreate, ct);

        var created = 0;
        var skippedNoName = 0;
        var parties = new List<Party>(toCreate.Count);
        foreach (var phone in toCreate)
        {
            // A buyer with no profile or a blank name is not created and is counted in
            // skippedNoName.
            if (!profiles.TryGetValue(phone, out var profile) || string.IsNullOrWhiteSpace(profile.Name))
            {
                skippedNoName++;
                continue;
            }

            var name = profile.Name;

            parties.Add(new Party
            {
                Name = name,
                Kind = PartyKind.Customer,
                Phone = phone,
                PhoneNormalized = PartyPhone.Normalize(phone),
                AddressLine = profile.Address,
                City = profile.District,
                OpeningBalance = 0m,
                Balance = 0m,   // a new party starts at zero
                IsActive = true
            });
            created++;
        }

        // Skips the database round trip when there is nothing to add.
        if (parties.Count > 0)
        {
            _db.Parties.AddRange(parties);
            await _db.SaveChangesAsync(ct);
        }

        return Result.Success(new ConvertBuyersResult(created, skippedNoName, skipped));
    }

    /// <summary>Per-courier breakdown for the period, ordered by parcel volume.</summary>
    public async Task<IReadOnlyList<CourierRowDto>> CouriersAsync(
        DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Terminal covers the delivered, cancelled, refunded and returned outcomes, while Parcels
        // counts every outcome. Casting to decimal? lets a sum over no matching rows come back
        // null, which then becomes 0.
        var rows = await InRange(from, to)
            .GroupBy(c => c.Courier)
            .Select(g => new
            {
                Courier = g.Key,
                Parcels = g.Count(),
                Delivered = g.Count(x => x.Outcome == CourierOutcome.Delivered),
                Terminal = g.Count(x => x.Outcome == CourierOutcome.Delivered
                    || x.Outcome == CourierOutcome.Cancelled
                    || x.Outcome == CourierOutcome.Refunded
                    || x.Outcome == CourierOutcome.Returned),
                Collected = g.Where(x => x.Outcome == CourierOutcome.Delivered)
                    .Sum(x => (decimal?)x.CodAmount) ?? 0m,
                Fees = g.Sum(x => (decimal?)(x.DeliveryCharge + x.CodCharge)) ?? 0m
            })
            .OrderByDescending(x => x.Parcels)
            .ToListAsync(ct);

        // The rate is delivered over terminal as a percentage. For example, 30 delivered out of 40
        // terminal gives 75.0, and a courier with no terminal parcels gets 0 instead of a division
        // by zero.
        return rows.Select(r => new CourierRowDto(
            r.Courier, r.Parcels, r.Delivered,
            r.Terminal == 0 ? 0 : r.Delivered * 100.0 / r.Terminal,
            r.Collected, r.Fees)).ToList();
    }
}
