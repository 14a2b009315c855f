using System.Threading;
using System.Threading.Tasks;
using Aegis.Security.Core.Abstractions;

namespace Aegis.Security.Application.Common
{
    /// <summary>
    /// Lets a fresh registration take over a username held by a soft-deleted user.
    /// </summary>
    public static class DeletedIdentifierReclaim
    {
        /// <summary>
        /// Looks up a deleted user by the upper-cased <paramref name="userName"/>; when one exists,
        /// it gives up its identifiers and the change is saved.
        /// </summary>
        public static async Task ReclaimAsync(IAegisRepo repo, string userName, CancellationToken ct)
        {
            // The name is upper-cased invariantly, so lookups match regardless of the caller's
            // casing or culture.
            var deleted = await repo.GetDeletedUserByNormalizedNameAsync(userName.ToUpperInvariant(), ct);
            // Without a deleted holder there is nothing to free, and nothing is written.
            if (deleted is null)
                return;

            // Identifiers are released before saving, so the name is free once the new
            // registration proceeds.
            deleted.ReleaseIdentifiers();
            await repo.UpdateUserAsync(deleted, ct);
            await repo.SaveAsync(ct);
        }
    }
}
