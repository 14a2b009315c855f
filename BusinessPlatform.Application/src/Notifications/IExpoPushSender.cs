namespace BusinessPlatform.Application.Notifications;

/// <summary>Handcrafted Expo push transport for the React Native driver app: the public Expo Push API from BACKEND.
/// Expo access tokens are server secrets and must not be bundled into the mobile/desktop client.</summary>
public interface IExpoPushSender
{
    /// <summary>
    /// Pushes one message to every Expo token registered for these users; like the Web Push sender,
    /// a send must not fail the operation that triggered it.
    /// </summary>
    Task SendToUsersAsync(IReadOnlyCollection<Guid> userIds, PushMessage message, CancellationToken ct);
    /// <summary>
    /// Returns one result per registered device of this user, so a test can report which devices
    /// got the push and which did not.
    /// </summary>
    Task<IReadOnlyList<PushDeviceResult>> SendTestAsync(Guid userId, PushMessage message, CancellationToken ct);
}
