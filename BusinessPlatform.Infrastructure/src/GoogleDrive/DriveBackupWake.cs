namespace BusinessPlatform.Infrastructure.GoogleDrive;

/// <summary>
/// Lets a request (connect, "back up now") wake the backup worker instead of leaving it to its
/// next timed pass. Several wakes before the worker looks count as one.
/// </summary>
public sealed class DriveBackupWake
{
    private readonly SemaphoreSlim _signal = new(0, 1);

    public void Wake()
    {
        try { _signal.Release(); }
        catch (SemaphoreFullException) { }
    }

    /// <summary>Returns after <paramref name="timeout"/>, or sooner when woken.</summary>
    public Task WaitAsync(TimeSpan timeout, CancellationToken ct) => _signal.WaitAsync(timeout, ct);
}
