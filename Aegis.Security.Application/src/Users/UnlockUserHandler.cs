using System;
using MediatR;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Exceptions;

namespace Aegis.Security.Application.Users;

public sealed class UnlockUserHandler : IRequestHandler<UnlockUserCommand, Unit>
{
    private readonly IAegisRepo _repo;
    public UnlockUserHandler(IAegisRepo repo) { _repo = repo; }

    /// <summary>
    /// Unlocking leaves the security stamp and tokens as they are; sessions ended by the lock stay
    /// ended.
    /// </summary>
    public async Task<Unit> Handle(UnlockUserCommand cmd, CancellationToken ct)
    {
        var user = await _repo.GetUserAsync(cmd.Id, ct) ?? throw new AegisNotFoundException("User", cmd.Id);
        // Unlock is unconditional: clear the end-of-lockout and reset the failed-attempt
        // counter so an unlocked user starts fresh.
        user.LockoutEnd = null;
        user.AccessFailedCount = 0;
        await _repo.UpdateUserAsync(user, ct);
        await _repo.SaveAsync(ct);
        return Unit.Value;
    }
}
