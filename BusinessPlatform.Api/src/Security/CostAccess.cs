using Aegis.Security.Core.Abstractions;
using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Api.Security;

/// <summary>
/// One place that answers "can the caller see the cost price?"
///
/// The quickest-and-most-dangerous way to build this feature is to thread a
/// <c>canSeeCost</c> boolean through every endpoint that returns a stock item.
/// It is dangerous precisely because somebody, somewhere, will return an item
/// WITHOUT checking the flag, and then the cost price is just sitting there in
/// the response, unhidden.
///
/// So this is a service, resolved from DI, and the endpoints do not pass the
/// answer along — they call this. There is no parameter for a handler to forget.
///
/// Scoped, because it caches its result: a screen that builds a DTO per line
/// would otherwise read the caller's permissions once per line.
/// </summary>
public sealed class CostAccess
{
    private readonly ICurrentUser _user;
    private readonly IPermissionEvaluator _permissions;
    private bool? _canSee;

    public CostAccess(ICurrentUser user, IPermissionEvaluator permissions)
    {
        _user        = user;
        _permissions = permissions;
    }

    public async Task<bool> CanSeeAsync(CancellationToken ct)
    {
        // A cached false is returned here too, so an unauthenticated first call fixes the answer
        // for the rest of the scope.
        if (_canSee is { } ready) return ready;

        // Signed-out callers are refused without a permission read, and the refusal is cached like
        // any other answer.
        if (!_user.IsAuthenticated) return (_canSee = false).Value;

        // One read, reused by every item on the screen.
        var permissions = await _permissions.GetEffectiveStringsAsync(_user.UserId, ct);
        // Exact, case-sensitive match on the permission string as the evaluator returns it.
        return (_canSee = permissions.Contains("Cost.View")).Value;
    }
}
