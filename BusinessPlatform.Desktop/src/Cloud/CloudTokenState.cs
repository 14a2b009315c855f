namespace BusinessPlatform.Desktop.Cloud;

/// <summary>Outcome of asking the session for a usable sign-in.</summary>
public enum CloudTokenState
{
    /// <summary>Signed in — an access token is ready for the next call.</summary>
    Ok,

    /// <summary>Could not be read right now (no network) — try again later.</summary>
    Offline,

    /// <summary>No usable sign-in on this computer at all — the computer must enroll again.</summary>
    NeedsSignIn
}
