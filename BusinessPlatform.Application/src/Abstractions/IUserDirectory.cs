namespace BusinessPlatform.Application.Abstractions;

public interface IUserDirectory
{
    /// <summary>
    /// Ids that cannot be resolved may be missing from the dictionary, so callers should look them
    /// up with TryGetValue.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, string>> GetDisplayNamesAsync(IReadOnlyCollection<Guid> userIds, CancellationToken ct);

    Task<IReadOnlyDictionary<Guid, string?>> GetEmailsAsync(
        IReadOnlyCollection<Guid> userIds, CancellationToken ct);

    /// <summary>
    /// take caps the number of ids returned.
    /// </summary>
    Task<IReadOnlyList<Guid>> SearchUserIdsAsync(string term, int take, CancellationToken ct);

    // Admin Access users workflow — identity lookups for the local admin's own team.
    Task<Guid?> FindUserIdByEmailAsync(string email, CancellationToken ct);

    /// <summary>Bulk account reads for the invite list: username + lifecycle status
    /// in one round trip.</summary>
    Task<IReadOnlyDictionary<Guid, DirectoryAccount>> GetAccountsAsync(
        IReadOnlyCollection<Guid> userIds, CancellationToken ct);
}
