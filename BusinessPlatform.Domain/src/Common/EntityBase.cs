namespace BusinessPlatform.Domain.Common;

/// <summary>
/// Base of every entity. The Id is seeded at construction from <see cref="EntityIds"/> — a
/// scoped id when an <see cref="IEntityIdScope"/> is installed, a freshly generated one
/// otherwise — and any later assignment (seeded rows, JSON bodies, object initialisers)
/// replaces it.
/// </summary>
public abstract class EntityBase : IEntity
{
    // The identity is a plain field, seeded by EntityIds — a scoped id or a fresh generation.
    private Guid _key;
    /// <summary>
    /// Only an id drawn from a scope is ever handed back by the setter; a freshly generated one is
    /// simply dropped.
    /// </summary>
    private bool _keyFromScope; // only scoped ids yield — they're replay-controlled

    /// <summary>
    /// GetType() gives the concrete subclass, so scoped ids are grouped by the real entity type,
    /// not EntityBase.
    /// </summary>
    protected EntityBase() => _key = EntityIds.Next(GetType(), out _keyFromScope);

    // Explicit ids take effect exactly as an auto-property's setter would. A scoped id being
    // superseded is released back to its scope.
    public Guid Id
    {
        get => _key;
        set
        {
            // Assigning the same id again releases nothing; a different id gives the scoped one
            // back so a replay can reissue it.
            if (_keyFromScope && value != _key)
            {
                EntityIds.Release(GetType(), _key);
            }
            // After an explicit assignment the id no longer belongs to the scope, so a second
            // assignment never releases it twice.
            _keyFromScope = false;
            _key = value;
        }
    }
}
