using System;
using System.Threading;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Ambient (AsyncLocal) signal that the current operation runs inside an exchange cancel
/// window. The scope is async-local, so it is inherited by the nested (awaited) calls and cannot
/// leak to unrelated operations. Closed (false) by default on every other code path.</summary>
internal static class ExchangeCancelScope
{
    /// <summary>
    /// A bool AsyncLocal defaults to false, so any flow that never called Begin reads the window as
    /// closed.
    /// </summary>
    private static readonly AsyncLocal<bool> Open = new();

    /// <summary>True only inside a window opened by <see cref="Begin"/>.</summary>
    internal static bool IsOpen => Open.Value;

    /// <summary>Open the cancel window; dispose it (restores the prior value) when the guarded
    /// call returns. Use: using (ExchangeCancelScope.Begin()) { ... }.</summary>
    internal static IDisposable Begin()
    {
        // Saving the prior value lets nested Begin calls unwind correctly; the inner dispose
        // restores true, not false.
        var previous = Open.Value;
        Open.Value = true;
        return new Reset(previous);
    }

    private sealed class Reset : IDisposable
    {
        private readonly bool _previous;
        public Reset(bool previous) => _previous = previous;
        /// <summary>
        /// Restores only the value seen by the disposing flow; changes made in awaited child calls
        /// never flow back to the caller.
        /// </summary>
        public void Dispose() => Open.Value = _previous;
    }
}
