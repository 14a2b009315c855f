namespace BusinessPlatform.Application.Abstractions;

/// <summary>Queue for background deletion of stored objects.</summary>
public interface IStoragePurgeQueue
{
    /// <summary>Queue a delete sweep of every object under <paramref name="prefix"/>.</summary>
    void EnqueuePrefix(string prefix, Guid? businessId, string reason);

    /// <summary>Queue individual object keys for deletion.</summary>
    void EnqueueKeys(IEnumerable<string> keys, Guid? businessId, string reason);
}
