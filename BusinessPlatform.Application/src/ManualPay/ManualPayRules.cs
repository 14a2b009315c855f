using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.ManualPay;

/// <summary>
/// Validation for the owner-configured manual-payment methods.
///
/// Pure, so it's testable without a database.
///
/// <para>The buyer keys in the TrxID/reference themselves — the standard
/// manual-payment flow.</para>
/// </summary>
public static class ManualPayRules
{
    /// <summary>
    /// Most methods a shop may list.
    /// </summary>
    public const int MaxMethods = 20;

    /// <summary>
    /// Provider keys are compared ordinally after the input is trimmed and lower-cased, so every
    /// entry here must stay lower-case or it can never match.
    /// </summary>
    public static readonly IReadOnlySet<string> Providers = new HashSet<string>(StringComparer.Ordinal)
    {
        "bkash", "nagad", "rocket", "upay", "pathaopay", "cellfin", "mcash", "tap", "okwallet", "bank", "other", "banglaqr",
    };

    /// <summary>
    /// Account types a wallet method may carry. These strings land verbatim in
    /// the buyer badge. Keep in step with the admin panel's
    /// VALID_MFS_ACCOUNT_TYPES.
    /// </summary>
    public static readonly IReadOnlySet<string> MfsAccountTypes = new HashSet<string>(StringComparer.Ordinal) { "personal", "agent", "merchant" };
    /// <summary>
    /// "other" appears both here and as a provider key. The two are checked against separate sets.
    /// </summary>
    public static readonly IReadOnlySet<string> BankAccountTypes = new HashSet<string>(StringComparer.Ordinal) { "current", "savings", "other" };

    /// <summary>
    /// The provider key of a Bangla QR code method.
    /// </summary>
    public const string BanglaQr = "banglaqr";

    /// <summary>
    /// Checks each method in input order and returns at the first failure, so one bad entry rejects
    /// the whole list and nothing partial is saved. An empty list passes and yields an empty
    /// result.
    /// </summary>
    public static Result<IReadOnlyList<ManualPayMethod>> Validate(IReadOnlyList<ManualPayMethod> input)
    {
        // The cap is checked before any per-method work, so twenty-one methods fail even when
        // every one of them is valid.
        if (input.Count > MaxMethods)
        {
            return Error.Validation($"At most {MaxMethods} payment methods.");
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var cleaned = new List<ManualPayMethod>(input.Count);

        for (var i = 0; i < input.Count; i++)
        {
            var m = input[i];
            var where = $"Method {i + 1}";

            // The key is lower-cased before the duplicate check, so "Bkash" and "bkash" collide as
            // the same key. A null key becomes empty and fails the length rule.
            var id = (m.Id ?? "").Trim().ToLowerInvariant();
            if (id.Length is 0 or > 40 || !id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            {
                return Error.Validation($"{where}: the key must be 1–40 letters, digits or dashes.");
            }
            if (!seen.Add(id))
            {
                return Error.Validation($"{where}: the key '{id}' is used twice.");
            }

            var provider = (m.Provider ?? "").Trim().ToLowerInvariant();
            if (!Providers.Contains(provider))
            {
                return Error.Validation($"{where}: unknown provider '{m.Provider}'.");
            }

            var label = Clean(m.Label, 60);
            if (label is null)
            {
                return Error.Validation($"{where}: a name is required.");
            }

            var accountType = (m.AccountType ?? "").Trim().ToLowerInvariant();
            var allowed = m.Kind == ManualPayKind.Mfs ? MfsAccountTypes : BankAccountTypes;
            if (!allowed.Contains(accountType))
            {
                // The message lists the allowed set in hash-set enumeration order, which is not
                // guaranteed to match the declaration order.
                return Error.Validation($"{where}: account type must be one of {string.Join(", ", allowed)}.");
            }

            var accountNumber = Clean(m.AccountNumber, 40);
            if (accountNumber is null)
            {
                return Error.Validation($"{where}: the account number is required.");
            }

            // Bangla QR keeps the account number exactly as cleaned, without digit extraction, and
            // needs a usable QR image that passes CleanUrl. Only the other wallet providers get
            // their numbers reduced to digits.
            if (provider == BanglaQr)
            {
                // A scanned image carries everything the buyer needs — there is
                // no number to normalise.
                if (m.Kind != ManualPayKind.Mfs)
                {
                    return Error.Validation($"{where}: Bangla QR is a wallet/app payment, not a bank transfer.");
                }
                if (CleanUrl(m.QrImageUrl) is null)
                {
                    return Error.Validation($"{where}: upload the Bangla QR image.");
                }
            }
            else if (m.Kind == ManualPayKind.Mfs)
            {
                // 11 or 12 digits starting with 01.
                var digits = new string(accountNumber.Where(char.IsDigit).ToArray());
                // Digits are pulled out before checking, so "017-1234-5678" becomes "01712345678",
                // which is 11 digits and passes.
                if (digits.Length is not (11 or 12) || !digits.StartsWith("01"))
                {
                    return Error.Validation($"{where}: enter the wallet number as 01XXXXXXXXX.");
                }
                accountNumber = digits;
            }
            else if (Clean(m.BankName, 80) is null)
            {
                return Error.Validation($"{where}: the bank name is required for a bank transfer.");
            }

            cleaned.Add(
                m with
                {
                    Id = id,
                    Provider = provider,
                    Label = label,
                    LabelBn = Clean(m.LabelBn, 60),
                    AccountType = accountType,
                    AccountNumber = accountNumber,
                    AccountName = Clean(m.AccountName, 80),
                    BankName = Clean(m.BankName, 80),
                    BranchName = Clean(m.BranchName, 80),
                    RoutingNumber = Clean(m.RoutingNumber, 20),
                    QrImageUrl = CleanUrl(m.QrImageUrl),
                    LogoUrl = CleanUrl(m.LogoUrl),
                    Instructions = Clean(m.Instructions, 1000),
                    InstructionsBn = Clean(m.InstructionsBn, 1000),
                    ReferenceLabel = Clean(m.ReferenceLabel, 40),
                });
        }

        // OrderBy is a stable sort, so methods sharing a SortOrder keep their input order. The
        // order is applied after validation, which means error positions refer to the input order.
        return Result.Success<IReadOnlyList<ManualPayMethod>>(cleaned.OrderBy(m => m.SortOrder).ToList());
    }

    private static string? Clean(string? v, int max)
    {
        var t = string.IsNullOrWhiteSpace(v) ? null : v.Trim();
        // Text over the limit is cut to max chars rather than rejected. A value of only whitespace
        // becomes null.
        return t is null || t.Length <= max ? t : t[..max];
    }

    /// <summary>
    /// These URLs are rendered into the storefront checkout, so anything that
    /// isn't a plain https link is refused. Upload-produced paths are relative
    /// ("/media/…"); arbitrary links must be absolute https.
    /// </summary>
    private static string? CleanUrl(string? v)
    {
        var t = Clean(v, 500);
        if (t is null)
        {
            return null;
        }
        if (t.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return t;
        }
        // Only one leading slash is allowed. "//host" and "/\host" are refused because they would
        // resolve to another host, while a bare "/" is refused too.
        return t.StartsWith('/') && t.Length > 1 && t[1] is not ('/' or '\\') ? t : null;
    }
}
