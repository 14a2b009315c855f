/*
 * Contract exposing the signed-in user's id and whether any user is authenticated.
 */
namespace BusinessPlatform.Domain.Common;
public interface ICurrentUser
{
    Guid UserId { get; }
    bool IsAuthenticated { get; }
}
