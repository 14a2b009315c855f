namespace BusinessPlatform.Domain.Common;

/// <summary>
/// Serves a recording's ids back out, per entity type, in recorded order — the mirror of
/// <see cref="RecordingEntityIdScope"/>. Once a type's recorded ids are used up, a freshly
/// generated id is issued instead.
/// </summary>
public sealed class ReplayEntityIdScope : IEntityIdScope
{
    private readonly Dictionary<string, LinkedList<Guid>> _queues;
    private readonly Dictionary<string, Queue<string>> _numbers;
    private readonly HashSet<Guid> _known;
    private readonly object _gate = new();

    public ReplayEntityIdScope(IReadOnlyDictionary<string, Guid[]> recorded, IReadOnlyDictionary<string, string[]>? numbers = null)
    {
        // Each type gets a linked list so a released id can be pushed back at the front as well as
        // taken from it.
        _queues = recorded.ToDictionary(
            kv => kv.Key,
            kv => new LinkedList<Guid>(kv.Value),
            StringComparer.Ordinal);
        // Every recorded id, consumed or not: only these may be released back into a queue.
        _known = recorded.Values.SelectMany(v => v).ToHashSet();
        // Missing numbers mean an empty map, so TryTakeNumber simply reports false for every key.
        _numbers = (numbers ?? new Dictionary<string, string[]>())
            .ToDictionary(kv => kv.Key, kv => new Queue<string>(kv.Value), StringComparer.Ordinal);
    }

    /// <summary>
    /// Next recorded number for a document-type key, or nothing once that type's recorded
    /// numbers are exhausted — the caller then falls back to a fresh number.
    /// </summary>
    public bool TryTakeNumber(string docType, out string number)
    {
        lock (_gate)
        {
            if (_numbers.TryGetValue(docType, out var q) && q.TryDequeue(out var n))
            {
                number = n;
                return true;
            }
        }

        // Callers must check the return value; number is only meaningful when it is true.
        number = "";
        return false;
    }

    /// <summary>True while any recorded id has not been handed out.</summary>
    public bool LeftUnused
    {
        // Ids released back count as unused again, so a replay that superseded ids keeps this
        // true.
        get { lock (_gate) return _queues.Values.Any(q => q.Count > 0); }
    }

    public Guid Next(Type type)
    {
        lock (_gate)
        {
            // Ids are served in recorded order for the exact type name; an unknown type or an
            // empty queue falls through.
            if (_queues.TryGetValue(type.FullName!, out var q) && q.First is { } first)
            {
                q.RemoveFirst();
                return first.Value;
            }
        }

        // Generated outside the lock; once the recording runs out, ids are no longer reproducible.
        return EntityIds.NewOrdered();
    }

    /// <summary>
    /// Puts a released id back at the head of its own type's queue, where <see cref="Next"/>
    /// took it from. Only ids that were part of the recording go back; anything else is ignored.
    /// </summary>
    public void Release(Type type, Guid id)
    {
        lock (_gate)
        {
            // Foreign ids are ignored so a replay never hands out an id the recording did not
            // contain; a type absent from the recording is ignored too.
            if (_known.Contains(id) && _queues.TryGetValue(type.FullName!, out var q))
            {
                // Pushed to the front so the very next Next for that type returns the same id
                // again.
                q.AddFirst(id);
            }
        }
    }
}
