/*
 * Raises an async-flowing flag until the returned handle is disposed, and disposal restores the
 * prior value so nested scopes unwind correctly.
 */
namespace BusinessPlatform.Infrastructure.Services;

public static class DuplicateCancelScope
{
    private static readonly AsyncLocal<bool> Open = new();

    internal static bool IsOpen => Open.Value;

    public static IDisposable Begin()
    {
        var previous = Open.Value;
        Open.Value = true;
        return new Reset(previous);
    }

    private sealed class Reset : IDisposable
    {
        private readonly bool _previous;

        public Reset(bool previous) => _previous = previous;

        public void Dispose() => Open.Value = _previous;
    }
}
