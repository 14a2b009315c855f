namespace BusinessPlatform.Application.Abstractions;

/// <summary>The bilingual (English · Bengali) toast texts shown to shop users when a
/// team action is refused while offline, because team management lives in the
/// cloud account — members and their roles live once, in the cloud tenant.</summary>
public static class CloudTeamMessages
{
    /// <summary>
    /// Each text is one string with the English part first, then " · " and the Bengali part, so one
    /// toast carries both languages.
    /// </summary>
    public const string AddOffline =
        "Connect to the internet to add a team member. "
        + "On Cytanex Cloud Desktop, team logins live in your Cytanex account. · "
        + "টিম মেম্বার যোগ করতে ইন্টারনেট সংযোগ দিন। "
        + "Cytanex Cloud Desktop-এ টিমের লগইন আপনার Cytanex অ্যাকাউন্টে থাকে।";

    /// <summary>
    /// Keep the same English · Bengali layout as AddOffline so both offline toasts read alike.
    /// </summary>
    public const string ChangeOffline =
        "Connect to the internet to change your team. "
        + "On Cytanex Cloud Desktop, team logins live in your Cytanex account. · "
        + "টিম পরিবর্তন করতে ইন্টারনেট সংযোগ দিন। "
        + "Cytanex Cloud Desktop-এ টিমের লগইন আপনার Cytanex অ্যাকাউন্টে থাকে।";
}
