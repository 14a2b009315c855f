namespace BusinessPlatform.Application.Tenancy;

/// <summary>Personal defaults each staff member keeps on their own account — unlike the
/// business-wide defaults <see cref="ISettingsService"/> owns, these apply to one person.</summary>
public interface IUserPreferenceService
{
    /// <summary>The caller's own defaults, defaulting each field somewhere sensible until they
    /// first save — never a row to create lazily on someone else's first visit instead.</summary>
    Task<UserPreferencesDto> GetAsync(CancellationToken ct);

    /// <summary>
    /// Writes only the caller's own row; no one else's preferences are touched.
    /// </summary>
    Task<UserPreferencesDto> SaveAsync(SaveUserPreferencesDto input, CancellationToken ct);
}
