/*
 * Answers whether a named permission is held; no user id is passed.
 */
namespace BusinessPlatform.Application.Abstractions;

public interface IUserPermissions
{
    Task<bool> HasAsync(string permission, CancellationToken ct);
}
