namespace BusinessPlatform.Infrastructure.Persistence;

/// <summary>
/// AsyncLocal rather than a mutable ambient property, so each async flow sees its own hook.
/// </summary>
public static class SyncCommitHooks
{
    private static readonly AsyncLocal<ISyncCommitHook?> Hook = new();

    public static ISyncCommitHook? Current => Hook.Value;

    /// <summary>
    /// Dispose the returned handle to restore the previous hook; nested scopes unwind in reverse
    /// order.
    /// </summary>
    public static IDisposable Begin(ISyncCommitHook hook)
    {
        var previous = Hook.Value;
        // An AsyncLocal value set here reaches async continuations started after this call, not
        // the caller's flow.
        Hook.Value = hook;
        return new Restore(previous);
    }

    private sealed class Restore(ISyncCommitHook? previous) : IDisposable
    {
        public void Dispose() => Hook.Value = previous;
    }
}
