namespace BusinessPlatform.Application.Tenancy;

/// <summary>What a signed-in user has saved: theme and accent choices, the
/// language, their shortcut edits, and whether the language is saved.</summary>
public sealed record UserPreferencesDto(
    string Theme,
    string Accent,
    string Locale,
    IReadOnlyList<string>? Shortcuts = null,
    bool LocaleSaved = true);

/// <summary>The writable part of <see cref="UserPreferencesDto"/>: theme,
/// accent, locale, and the shortcut edits.</summary>
public sealed record SaveUserPreferencesDto(
    string Theme,
    string Accent,
    string Locale,
    IReadOnlyList<string>? Shortcuts = null);
