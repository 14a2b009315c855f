// What a stand-in received, kept in arrival order for a test to read or wait for.
namespace BusinessPlatform.Stubs;

public sealed class Received<T>
{
    private readonly List<T> _items = [];
    private readonly List<(Func<T, bool> Match, TaskCompletionSource<T> Done)> _waiters = [];

    /// <summary>Called for each item as it arrives (the standalone runner prints with it).</summary>
    public Action<T>? OnAdded { get; set; }

    public IReadOnlyList<T> All
    {
        get { lock (_items) return _items.ToArray(); }
    }

    public void Clear()
    {
        lock (_items) _items.Clear();
    }

    internal void Add(T item)
    {
        lock (_items)
        {
            _items.Add(item);
            foreach (var w in _waiters.Where(w => w.Match(item)).ToList())
            {
                _waiters.Remove(w);
                w.Done.TrySetResult(item);
            }
        }
        OnAdded?.Invoke(item);
    }

    /// <summary>The first item (already received or still to come) that matches; throws TimeoutException after <paramref name="timeout"/>.</summary>
    public async Task<T> WaitForAsync(Func<T, bool>? match = null, TimeSpan? timeout = null)
    {
        match ??= _ => true;
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_items)
        {
            foreach (T item in _items)
                if (match(item)) return item;
            _waiters.Add((match, done));
        }
        return await done.Task.WaitAsync(timeout ?? TimeSpan.FromSeconds(10));
    }
}
