namespace BusinessPlatform.Application.Abstractions;

/// <summary>THE single low-level writer of an Identity account's CANONICAL phone.
/// Every phone write in BOTH directions — the cloud profile save and the local
/// desktop team-member edit — goes through this one port; there is never a second
/// hand-written update path.
///
/// <para>It writes the CANONICAL form only. Returns false when the account cannot be
/// found — a missing account is a skip, not an error.</para></summary>
public interface IAccountPhoneWriter
{
    /// <summary>
    /// Pass the canonical form only; the writer stores it as given. False means the account was not
    /// found, and callers treat that as a skip.
    /// </summary>
    Task<bool> SetPhoneAsync(Guid userId, string canonicalPhone, CancellationToken ct);
}
