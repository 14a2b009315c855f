using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Courier;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Courier;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Courier;

/// <summary>Booking a sale's parcel with its courier, and the couriers' fraud reports.</summary>
public sealed partial class CourierDispatchService
{
    /// <summary>
    /// Books one parcel for a sale with the chosen courier and records it against the sale. Runs
    /// inside <see cref="DispatchAsync"/>'s transaction, under the sale's lock.
    /// </summary>
    private async Task<Result<ShipmentDto>> DispatchCoreAsync(DispatchParcelInput input, CancellationToken ct)
    {
        if (await GateAsync(ct) is { } denied) return denied;

        var invoice = await _db.SalesInvoices.FirstOrDefaultAsync(i => i.Id == input.SalesInvoiceId, ct);
        if (invoice is null) return Error.NotFound("Sale not found.");
        if (invoice.Status == DocumentStatus.Cancelled)
            return Error.Validation("A cancelled sale cannot be sent to a courier.");

        // A parcel that is still live (not returned or cancelled) is not booked a second time.
        if (await _db.CourierConsignments.AnyAsync(c => c.MatchedInvoiceId == invoice.Id
                && c.Outcome != CourierOutcome.Returned && c.Outcome != CourierOutcome.Cancelled, ct))
            return Error.Conflict("This sale has already been sent to a courier.");

        var account = await _db.CourierAccounts.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Provider == input.Provider && a.IsEnabled, ct);
        var credentials = account is null ? null : _secrets.Unprotect(account.CredentialsCipher);
        if (account is null || credentials is null)
            return Error.Validation($"{input.Provider} isn't set up. Add it in Settings → Couriers.");

        var phone = CourierImportService.ResolvePhone(input.RecipientPhone);
        if (phone is not { Valid: true })
            return Error.Validation("Enter an 11-digit mobile number.");
        var name = Trim(input.RecipientName, 100);
        var address = Trim(input.RecipientAddress, 250);
        if (name is null || address is null)
            return Error.Validation("Enter the recipient's name and address.");
        if (input.CodAmount < 0)
            return Error.Validation("The amount to collect cannot be negative.");

        CourierBooking booking;
        try
        {
            booking = input.Provider switch
            {
                CourierProvider.Steadfast => await new SteadfastClient(Http, credentials).CreateAsync(
                    invoice.Number, name, phone.Value.Number, address, input.CodAmount,
                    input.Note ?? "", input.ItemDescription ?? "", input.DeliveryType, ct),
                CourierProvider.Pathao => await new PathaoClient(Http, account.Id, credentials).CreateAsync(
                    invoice.Number, name, phone.Value.Number, address, (int)Math.Round(input.CodAmount),
                    input.WeightKg, input.Note ?? "", input.ItemDescription ?? "", ct),
                CourierProvider.RedX when input.RedxAreaId is { } areaId && !string.IsNullOrWhiteSpace(input.RedxAreaName) =>
                    await new RedxClient(Http, credentials).CreateAsync(
                        invoice.Number, name, phone.Value.Number, address, input.CodAmount,
                        input.WeightKg, areaId, input.RedxAreaName, input.Note ?? "", ct),
                CourierProvider.RedX => throw new CourierApiException("Choose the RedX delivery area."),
                _ => throw new CourierApiException("Parcels can be sent to Steadfast, Pathao and RedX only."),
            };
        }
        catch (CourierApiException e)
        {
            return Error.Validation(e.Message);
        }

        var row = new CourierConsignment
        {
            Courier = input.Provider,
            ConsignmentNo = booking.ConsignmentId,
            ConsignmentKey = CourierImportService.CanonicalKey(booking.ConsignmentId),
            TrackingCode = booking.TrackingCode,
            InvoiceNo = invoice.Number,
            RecipientName = name,
            PhoneRaw = Trim(input.RecipientPhone, 32),
            PhoneNormalized = phone.Value.Number,
            Address = address,
            Note = Trim(input.Note, 500),
            OrderedAt = DateTimeOffset.UtcNow,
            CodAmount = input.CodAmount,
            DeliveryCharge = booking.DeliveryFee,
            MatchedInvoiceId = invoice.Id,
            MatchMethod = CourierMatchMethod.Invoice,
            CourierAccountId = account.Id,
        };
        Apply(row, booking.Status);
        _db.CourierConsignments.Add(row);

        // The sale leaves the "to send" list once its parcel is booked.
        if (invoice.DeliveryStage is { } stage && stage < DeliveryStage.Shipped)
            invoice.DeliveryStage = DeliveryStage.Shipped;

        return Result.Success(ToShipment(row));
    }

    /// <summary>An account's provider and its readable keys (Valid is false when they can't be read).</summary>
    private (CourierProvider Provider, bool Valid, CourierCredentials? Credentials) CredsOf(CourierAccount a)
    {
        var c = _secrets.Unprotect(a.CredentialsCipher);
        return (a.Provider, c is not null, c);
    }

    /// <summary>The couriers that answer a fraud check with the shop's own keys.</summary>
    private static bool CanCheck(CourierProvider provider)
        => provider is CourierProvider.Steadfast or CourierProvider.Pathao;

    /// <summary>
    /// One courier's report on a number, cached per shop, courier and number for six hours. A
    /// courier that fails answers with its error rather than failing the whole check; one with no
    /// report on the number answers null.
    /// </summary>
    private async Task<CourierScoreDto?> ScoreSafeAsync(CourierAccount a, Guid businessId,
        (CourierProvider Provider, bool Valid, CourierCredentials? Credentials) creds, string phone, CancellationToken ct)
    {
        try
        {
            var cached = await _cache.GetOrSetAsync($"courier:fraud:{businessId:N}:{a.Provider}:{phone}",
                TimeSpan.FromHours(6), async t => new CachedScore(a.Provider switch
                {
                    CourierProvider.Steadfast => await new SteadfastClient(Http, creds.Credentials!).FraudScoreAsync(phone, t),
                    CourierProvider.Pathao => await new PathaoClient(Http, a.Id, creds.Credentials!).FraudAsync(phone, t),
                    _ => null,
                }), ct);
            return cached?.Score is { } s
                ? new CourierScoreDto(a.Provider, s.Total, s.Delivered, s.DeliveryRatio, s.Rating, s.Reports, null)
                : null;
        }
        catch (CourierApiException e)
        {
            return new CourierScoreDto(a.Provider, null, null, null, null, null, e.Message);
        }
    }
}
