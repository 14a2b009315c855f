using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using NpgsqlTypes;
using System.Data;
using System.Text.Json;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Per-user, per-tenant client preferences.
///
/// <para>The write is a partial-key <c>Preferences || patch</c> upsert. Two tabs, or two
/// devices signed in as the same person, can each save a different key and neither
/// clobbers the other. <c>ON CONFLICT … DO UPDATE</c> is atomic, so neither can round-trip
/// a stale copy of the object.</para>
///
/// <para>Keys are checked against a closed set of theme / locale values, and accents and
/// shortcut ids against a short id grammar. A value the UI could not have produced is
/// dropped rather than stored.</para>
/// </summary>
public sealed class UserPreferenceService(AppDbContext db, ICurrentUser user) : IUserPreferenceService
{
    // The closed sets the shell ships. A client preference nobody else can act on does not
    // need a database constraint — it needs to round-trip.
    private static readonly HashSet<string> Themes = new(StringComparer.Ordinal) { "light", "dark", "system" };
    /// <summary>
    /// Ordinal comparison, so "EN" or "Dark" is rejected rather than folded to a known value.
    /// </summary>
    private static readonly HashSet<string> Locales = new(StringComparer.Ordinal) { "en", "bn" };

    private static class Keys
    {
        public const string Theme = "theme";
        public const string Accent = "accent";
        public const string Locale = "locale";
        public const string Shortcuts = "shortcuts";
    }

    private const string DefaultTheme = "light";
    private const string DefaultAccent = "teal";
    private const string DefaultLocale = "bn";
    /// <summary>
    /// Caps the stored shortcut list after filtering and de-duplication, so the first ten distinct
    /// valid ids are kept.
    /// </summary>
    private const int MaxShortcuts = 10;

    public async Task<UserPreferencesDto> GetAsync(CancellationToken ct)
    {
        var row = await db.UserPreferences.AsNoTracking()
            .Where(p => p.AegisUserId == user.UserId)
            .Select(p => p.Preferences)
            .FirstOrDefaultAsync(ct);

        // No row yet: defaults are returned and the last flag is false, since no locale was ever
        // saved.
        return row is null
            ? new UserPreferencesDto(DefaultTheme, DefaultAccent, DefaultLocale, null, false)
            : Map(row);
    }

    public async Task<UserPreferencesDto> SaveAsync(SaveUserPreferencesDto input, CancellationToken ct)
    {
        // Validate each key independently — a bad accent must not discard a valid theme in
        // the same request — and only keys that validate take part in the merge.
        var patch = new Dictionary<string, string>(3, StringComparer.Ordinal);

        // Null means missing or invalid, so the key is left out of the patch and the stored value
        // survives the merge.
        if (Value(input.Theme, Themes) is { } theme) patch[Keys.Theme] = theme;
        if (Value(input.Accent, null) is { } accent) patch[Keys.Accent] = accent;
        if (Value(input.Locale, Locales) is { } locale) patch[Keys.Locale] = locale;

        if (input.Shortcuts is { } shortcuts)
        {
            // An empty list is still written, as an empty string, which clears the stored
            // shortcuts; Map reads an empty string back as null.
            patch[Keys.Shortcuts] = string.Join(
                ',',
                shortcuts.Where(k => k is { Length: > 0 and <= 32 } && k.All(static c => char.IsAsciiLetterOrDigit(c) || c == '-'))
                         .Distinct(StringComparer.Ordinal)
                         .Take(MaxShortcuts));
        }

        // Nothing valid to write, so no row is created and the current state is returned
        // unchanged.
        if (patch.Count == 0) return await GetAsync(ct);

        // One atomic JSONB merge. BusinessId comes from the context, not the patch, so a
        // crafted request cannot write into another tenant's row.
        const string sql = """
            INSERT INTO user_preferences
                ("Id","BusinessId","AegisUserId","Preferences","CreatedAtUtc","CreatedByUserId")
            VALUES (@id, @biz, @user, @patch, @utc, @user)
            ON CONFLICT ("BusinessId","AegisUserId") DO UPDATE SET
                "Preferences"     = user_preferences."Preferences" || EXCLUDED."Preferences",
                "UpdatedAtUtc"    = @utc,
                "UpdatedByUserId" = @user
            RETURNING "Preferences"
            """;

        // The "user" parameter fills both AegisUserId and CreatedByUserId, and "utc" both
        // timestamps, so one value is bound per name.
        var merged = await ScalarAsync(sql, ct,
            new Npgsql.NpgsqlParameter("id", Guid.CreateVersion7()),
            new Npgsql.NpgsqlParameter("biz", db.CurrentBusinessId),
            new Npgsql.NpgsqlParameter("user", user.UserId),
            new Npgsql.NpgsqlParameter("patch", NpgsqlDbType.Jsonb)
            {
                Value = JsonSerializer.Serialize(patch),
            },
            new Npgsql.NpgsqlParameter("utc", DateTimeOffset.UtcNow));

        // Falls back to the patch itself if no value came back, so the response still reflects
        // what was sent.
        var bag = merged is string json
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>()
            : patch;

        return Map(bag);
    }

    // --- mapping ---

    private static UserPreferencesDto Map(Dictionary<string, string> bag) => new(
        bag.GetValueOrDefault(Keys.Theme, DefaultTheme),
        bag.GetValueOrDefault(Keys.Accent, DefaultAccent),
        bag.GetValueOrDefault(Keys.Locale, DefaultLocale),
        bag.TryGetValue(Keys.Shortcuts, out var sc) && sc.Length > 0 ? sc.Split(',') : null,
        bag.ContainsKey(Keys.Locale));

    /// <summary>
    /// A null allowed set switches to the id grammar: up to 32 lowercase ASCII letters, digits or
    /// hyphens, after trimming.
    /// </summary>
    private static string? Value(string raw, HashSet<string>? allowed)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var v = raw.Trim();

        if (allowed is not null) return allowed.Contains(v) ? v : null;

        return v.Length <= 32 && v.All(static c => char.IsAsciiLetterLower(c)
                                                || char.IsAsciiDigit(c)
                                                || c == '-') ? v : null;
    }

    private async Task<object?> ScalarAsync(string sql, CancellationToken ct,
        params Npgsql.NpgsqlParameter[] parameters)
    {
        // The raw command shares the context's connection; an already open one is reused rather
        // than reopened.
        var connection = db.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open)
            await connection.OpenAsync(ct);

        await using var command = (Npgsql.NpgsqlCommand)connection.CreateCommand();
        command.CommandText = sql;

        // Enlists in an ambient EF transaction if one exists, so the upsert commits or rolls back
        // with it.
        if (db.Database.CurrentTransaction is { } transaction)
            command.Transaction = (Npgsql.NpgsqlTransaction)transaction.GetDbTransaction();

        command.Parameters.AddRange(parameters);

        var value = await command.ExecuteScalarAsync(ct);
        // A database NULL is returned as null, which SaveAsync treats like no result.
        return value is DBNull ? null : value;
    }
}
