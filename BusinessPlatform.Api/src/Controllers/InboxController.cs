/*
 * Exposes the calling member's notification inbox under api/inbox. It lets the member list and
 * count notifications, mark them read, delete or clear them, and register web push, mobile-token
 * and desktop devices. Each action passes its route, query or body values to IInboxService and
 * turns the result into a response. No action passes a user or tenant id, so which records are
 * touched is decided outside this controller. The push public-key lookup is the one action that
 * reads IPushSender instead of the inbox service.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Notifications;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// The AnyMember attribute is on each action, not on the class, so an action added without it does
/// not carry it.
/// </summary>
[ApiController]
[Route("api/inbox")]
public sealed class InboxController : TenantControllerBase
{
    /// <summary>
    /// This is the store behind every action except PushPublicKey.
    /// </summary>
    private readonly IInboxService _inbox;
    /// <summary>
    /// Used only for its Enabled flag and PublicKey. Test sends go through the inbox service
    /// instead, as SendTest shows.
    /// </summary>
    private readonly IPushSender _push;

    public InboxController(IInboxService inbox, IPushSender push)
    {
        _inbox = inbox;
        _push = push;
    }

    /// <summary>
    /// take defaults to 15 and before is an optional Guid. Both go to ListAsync unchanged, so no
    /// upper limit or validation is applied here.
    /// </summary>
    [HttpGet]
    [AnyMember("the caller's own notifications and push subscriptions")]
    public async Task<IActionResult> List([FromQuery] int take = 15, [FromQuery] Guid? before = null, CancellationToken ct = default) =>
        Ok(await _inbox.ListAsync(take, before, ct));

    /// <summary>
    /// The count is wrapped in an anonymous object, so the JSON body is an object with a count
    /// property rather than a bare number.
    /// </summary>
    [HttpGet("unread-count")]
    [AnyMember("the caller's own notifications and push subscriptions")]
    public async Task<IActionResult> UnreadCount(CancellationToken ct) =>
        Ok(new { count = await _inbox.UnreadCountAsync(ct) });

    /// <summary>
    /// Because of the :guid constraint, a segment that is not a GUID does not match this route.
    /// That request gets a routing 404 and the service is never called.
    /// </summary>
    [HttpPost("{id:guid}/read")]
    [AnyMember("the caller's own notifications and push subscriptions")]
    public async Task<IActionResult> MarkRead(Guid id, CancellationToken ct) =>
        (await _inbox.MarkReadAsync(id, ct)).ToNoContent();

    [HttpPost("read-all")]
    [AnyMember("the caller's own notifications and push subscriptions")]
    public async Task<IActionResult> MarkAllRead(CancellationToken ct) =>
        (await _inbox.MarkAllReadAsync(ct)).ToNoContent();

    /// <summary>Remove one delivered notification from the caller's list.</summary>
    [HttpDelete("{id:guid}")]
    [AnyMember("the caller's own notifications and push subscriptions")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct) =>
        (await _inbox.DeleteAsync(id, ct)).ToNoContent();

    /// <summary>Clear the caller's whole notification list.</summary>
    [HttpDelete]
    [AnyMember("the caller's own notifications and push subscriptions")]
    public async Task<IActionResult> ClearAll(CancellationToken ct)
    {
        // No result is read from this call, so the response is 204 whenever it finishes without
        // throwing.
        await _inbox.ClearAllAsync(ct);
        return NoContent();
    }

    /// <summary>
    /// This action is synchronous and returns both values together, even when Enabled is false.
    /// </summary>
    [HttpGet("push/public-key")]
    [AnyMember("the caller's own notifications and push subscriptions")]
    public IActionResult PushPublicKey() => Ok(new { enabled = _push.Enabled, publicKey = _push.PublicKey });

    [HttpPost("push/subscribe")]
    [AnyMember("the caller's own notifications and push subscriptions")]
    public async Task<IActionResult> PushSubscribe([FromBody] SavePushSubscription input, CancellationToken ct) =>
        (await _inbox.SubscribePushAsync(input, ct)).ToNoContent();

    /// <summary>
    /// Only the Endpoint string from the body reaches the service. The nested record serves to bind
    /// the JSON.
    /// </summary>
    [HttpPost("push/unsubscribe")]
    [AnyMember("the caller's own notifications and push subscriptions")]
    public async Task<IActionResult> PushUnsubscribe([FromBody] UnsubscribePush input, CancellationToken ct) =>
        (await _inbox.UnsubscribePushAsync(input.Endpoint, ct)).ToNoContent();

    [HttpPost("push/expo/subscribe")]
    [AnyMember("the caller's own notifications and push subscriptions")]
    public async Task<IActionResult> ExpoPushSubscribe([FromBody] SaveExpoPushToken input, CancellationToken ct) =>
        (await _inbox.SubscribeExpoPushAsync(input, ct)).ToNoContent();

    /// <summary>
    /// Mirrors PushUnsubscribe, passing only the Token string to the service.
    /// </summary>
    [HttpPost("push/expo/unsubscribe")]
    [AnyMember("the caller's own notifications and push subscriptions")]
    public async Task<IActionResult> ExpoPushUnsubscribe([FromBody] UnsubscribeExpoPush input, CancellationToken ct) =>
        (await _inbox.UnsubscribeExpoPushAsync(input.Token, ct)).ToNoContent();

    [HttpPost("push/desktop/heartbeat")]
    [AnyMember("the caller's own notifications and push subscriptions")]
    public async Task<IActionResult> DesktopHeartbeat([FromBody] SaveDesktopDevice input, CancellationToken ct) =>
        (await _inbox.HeartbeatDesktopAsync(input, ct)).ToNoContent();

    [HttpGet("push/devices")]
    [AnyMember("the caller's own notifications and push subscriptions")]
    public async Task<IActionResult> Devices(CancellationToken ct) =>
        Ok(await _inbox.ListDevicesAsync(ct));

    /// <summary>Send a test notification to the caller's own web push and mobile devices.</summary>
    [HttpPost("push/test")]
    [AnyMember("the caller's own notifications and push subscriptions")]
    public async Task<IActionResult> SendTest(CancellationToken ct) =>
        (await _inbox.SendTestAsync(ct)).ToOk();

    /// <summary>The body for removing a web-push subscription.</summary>
    public sealed record UnsubscribePush(string Endpoint);

    /// <summary>The body for removing a mobile push token.</summary>
    public sealed record UnsubscribeExpoPush(string Token);
}
