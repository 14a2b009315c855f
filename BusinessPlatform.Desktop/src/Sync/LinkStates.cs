namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// How a linked computer's connection to Cytanex Cloud stands right now.
/// </summary>
public static class LinkStates
{
    /// <summary>
    /// Saved as plain strings; changing one orphans states already written on existing computers.
    /// </summary>
    public const string Seeding = "seeding";

    public const string Active = "active";

    public const string NeedsSignIn = "needs_sign_in";

    /// <summary>
    /// Kept apart from NeedsSignIn so a license problem is not shown as a sign-in problem.
    /// </summary>
    public const string LicenseInactive = "license_inactive";

    public const string CloudRefused = "cloud_refused";

    public const string NeedsMerge = "needs_merge";
}
