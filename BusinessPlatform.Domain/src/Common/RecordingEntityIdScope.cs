namespace BusinessPlatform.Domain.Common;

/// <summary>
/// Records every id <see cref="Next"/> issues, grouped by entity type, delegating to an
/// <see cref="Inner"/> scope when one is given. A recording (and the document numbers recorded
/// alongside it) can later be served back out by <see cref="ReplayEntityIdScope"/>.
/// </summary>
public sealed class RecordingEntityIdScope(IEntityIdScope? inner = null) : IEntityIdScope
{
    /// <summary>Null at the bottom of the ambient chain — the recorder replaces the generator.</summary>
    public IEntityIdScope? Inner { get; } = inner;

    private readonly object _gate = new();
    private readonly Dictionary<string, List<Guid>> _issued = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<string>> _numbers = new(StringComparer.Ordinal);

    public Guid Next(Type type)
    {
        // Draws from the inner scope when one is given, otherwise generates directly; either way
        // the id is recorded below.
        var id = Inner?.Next(type) ?? EntityIds.NewOrdered();
        // One lock guards both dictionaries, so Next, Release and Snapshot may run from several
        // threads.
        lock (_gate)
        {
            // Keyed by the type's full name, the same key ReplayEntityIdScope looks up, so a
            // snapshot feeds a replay directly.
            if (!_issued.TryGetValue(type.FullName!, out var q))
            {
                _issued[type.FullName!] = q = [];
            }
            q.Add(id);
        }
        return id;
    }

    /// <summary>
    /// Hands the release on to the scope this one wraps, and drops the id from the issued
    /// record so a released id is not part of the snapshot.
    /// </summary>
    public void Release(Type type, Guid id)
    {
        // The inner scope is told first, so a wrapped replay can put the id back at the head of
        // its queue.
        Inner?.Release(type, id);

        lock (_gate)
        {
            if (_issued.TryGetValue(type.FullName!, out var q))
            {
                // Removes only the first occurrence; releasing an id that was never issued changes
                // nothing.
                q.Remove(id);
            }
        }
    }

    /// <summary>
    /// Everything issued (and not released) so far, per entity type; types with no ids left
    /// are omitted.
    /// </summary>
    public Dictionary<string, Guid[]> Snapshot()
    {
        lock (_gate)
        {
            // Arrays are copies, so the caller can keep the snapshot while recording carries on.
            return _issued.Where(kv => kv.Value.Count > 0).ToDictionary(kv => kv.Key, kv => kv.Value.ToArray());
        }
    }

    /// <summary>
    /// Document numbers drawn under this scope, per document-type key.
    /// </summary>
    public void RecordNumber(string docType, string number)
    {
        lock (_gate)
        {
            if (!_numbers.TryGetValue(docType, out var q))
            {
                _numbers[docType] = q = [];
            }

            // Numbers keep their draw order per key; duplicates are kept as drawn.
            q.Add(number);
        }
    }

    public Dictionary<string, string[]> Numbers()
    {
        lock (_gate)
        {
            return _numbers.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray());
        }
    }
}
