namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The instant a change-window guard judges by. A caller can <see cref="Begin">pin</see> a specific
/// moment — which is what makes a guard testable: a test places an instant deterministically inside or
/// outside the window instead of hoping the wall clock happens to cooperate.
/// <para>Ambient over an <see cref="System.Threading.AsyncLocal{T}"/>: the pinned instant flows down
/// the calls beneath it and unpins only when its scope ends.</para>
/// </summary>
public static class WindowClock
{
    /// <summary>
    /// Each async flow sees its own value, so one test's pin never leaks into concurrent callers.
    /// </summary>
    private static readonly AsyncLocal<DateTimeOffset?> Current = new();

    /// <summary>The pinned instant, or <c>null</c> when nothing is pinned.</summary>
    internal static DateTimeOffset? AsOf => Current.Value;

    /// <summary>Pin <paramref name="asOf"/> as the guard clock until the returned scope is disposed.</summary>
    public static IDisposable Begin(DateTimeOffset asOf)
    {
        // Captured before overwriting so the matching Reset can put it back.
        var previous = Current.Value;
        Current.Value = asOf;
        return new Reset(previous);
    }

    /// <summary>
    /// Disposal restores the value saved when the scope began, not null, so nested Begin calls
    /// unwind correctly: ending an inner pin brings back the outer pinned instant.
    /// </summary>
    private sealed class Reset(DateTimeOffset? previous) : IDisposable
    {
        public void Dispose() => Current.Value = previous;
    }
}
