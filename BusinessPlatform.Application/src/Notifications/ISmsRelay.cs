namespace BusinessPlatform.Application.Notifications;

/// <summary>
/// Delivers SMS over the phone's <b>SIM</b> by handing the (templated) messages to a platform gateway — the SMS-gateway
/// relay. This isn't a wire-up of a third-party SMS provider: the tenant's store operator installs the off-the-shelf
/// <b>SMS Gateway for Android</b> app on a spare phone, switches it to the <i>local server</i> and points it at this platform's
/// enrol-mode send endpoint (<c>api.sms-gateway.app</c> paths, Bearer <b>enrol</b> key carried as they always do, payload the
/// .NET convention the app actually parses: <c>{textMessage:{text},phoneNumbers}</c>); this relay then fans the Viber-capable
/// pairs out as plain device-initiated <c>POST</c>s — no Android
/// client ships with the product, and there is no platform-side SMS credential to store or build on.
///
/// Availability/back-off, the gateway's HATEOAS URLs and the optional relay key all live on the tenant's
/// <c>PublicLinksSettings</c> sub-document, because the device is reachable without a login. The platform-wide Viber master switch
/// is the batch's only deliberate omission: SMS is the non-Viber fallback and must work while that master is off.
///
/// Concrete implementation is <c>SmsRelayService</c> in Infrastructure.
/// </summary>
public interface ISmsRelay
{
    /// <summary>Transmit <paramref name="messages"/> over <paramref name="ownerUserId"/>'s SIM pairs.
    /// <b>Best-effort and never throws</b>: when the switch is off (or the Viber master is off), no data flows, or no pair
    /// qualifies, every message is returned <see cref="NotificationStatus.NotSent"/> so the caller's normal handoff path runs —
    /// notices are never lost outright.
    ///
    /// Selection: the device owner's <em>enabled</em>, <em>VIBER-capable</em>, <em>back-off-clear</em> pairs that the viewing
    /// device can actually polyfill, soonest-cleared device first. <paramref name="purchasedOnly"/> additionally requires the pair
    /// to carry a unique store-sale intake id and an active linked purchase lineage; this is the attach relay's provenance gate.
    ///
    /// One message <c>POST</c> per customer — the app is then driven as <c>start.location(ADB Viber) → wait</c> per pair, since the
    /// .NET &lt; 2.5.0 app reads and ignores the enrol payload's <c>simSlots</c>. The result is <see cref="NotificationStatus.Sent"/>
    /// only when both the API and Viber calls returned success; otherwise the plaintext-only body can still be recorded as an offline
    /// handoff. Messages come back in the caller's order.</summary>
    Task<IReadOnlyList<NotificationSendResult>> SendForOwnerAsync(Guid ownerUserId, IReadOnlyList<OutboundMessage> messages, CancellationToken ct, bool purchasedOnly = false);
}
