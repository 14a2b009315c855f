using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Accounts;

/// <summary>Email verification: token issue → hashed-at-rest storage → token link
/// send.</summary>
public interface IEmailVerificationService
{
    /// <summary>Issue a fresh single-use token for <paramref name="userId"/> (superseding any prior active
    /// one) and send it by email.</summary>
    Task<Result> IssueAndSendAsync(Guid userId, string? email, string name, CancellationToken ct);

    /// <summary>Verify a link by its raw token — the token IS the secret. Valid token → profile
    /// flipped + token consumed; invalid/expired → validation.</summary>
    Task<Result<EmailVerificationResult>> ConfirmAsync(string rawToken, CancellationToken ct);

    /// <summary>Mark <paramref name="channel"/> verified without a consumed token — the OTP path,
    /// after the caller's own code match. Idempotent on an already-verified channel.</summary>
    Task<Result<EmailVerificationResult>> MarkVerifiedAsync(Guid userId, OtpChannel channel, CancellationToken ct);
}
