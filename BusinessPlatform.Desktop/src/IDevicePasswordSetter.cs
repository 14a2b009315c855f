namespace BusinessPlatform.Desktop;

/// <summary>
/// The desktop's way to change local login passwords, so that on a computer
/// with a cloud account a new password crosses to the other computers.
/// </summary>
public interface IDevicePasswordSetter
{
    /// <summary>
    /// Callers should use this instead of writing the password directly, so the change can reach
    /// the cloud.
    /// </summary>
    Task SetAsync(Guid userId, string newPassword, CancellationToken ct);
}
