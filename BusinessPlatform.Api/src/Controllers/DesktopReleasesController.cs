using System.Text.RegularExpressions;
using BusinessPlatform.Domain.Desktop;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Storage;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// The desktop-app release pipeline (Settings -&gt; Platform). The user exports the Electron
/// installer; this registers a version with its SHA-512 and notes, and — once published —
/// serves an electron-updater feed so installed copies upgrade themselves.
///
/// Each app — the Cytanex app and the Cytanex Cloud app — has its own update manifest,
/// and the app a release belongs to lives on the release, never parsed out of a filename.
/// </summary>
[ApiController]
public sealed class DesktopReleasesController(AppDbContext db, IObjectStorage storage, ILogger<DesktopReleasesController> log) : ControllerBase
{
    private static readonly Regex SemVer = new(@"^\d+\.\d+\.\d+(-[0-9A-Za-z.]+)?$", RegexOptions.Compiled);

    // The four shippable builds: the two Electron apps and the two phone apps.
    // The phone apps ship as a self-installing APK, which updates in place.
    private static readonly string[] Flavors = ["lifetime", "cloud", "mobile", "android"];

    private const string InstallerType = "application/octet-stream";
    private const string MobileFlavor = "mobile";
    private const string AndroidFlavor = "android";

    /// <summary>The release is the shells' own APK, not the desktop app's .exe.</summary>
    private static bool IsApk(string flavor) =>
        flavor == MobileFlavor || flavor == AndroidFlavor;

    /// <summary>What a release note may hold, per language.</summary>
    public const int NotesMaxLength = 4000;

    // ---------- Admin (behind the gateway key) ----------

    [HttpGet("api/admin/platform/desktop-releases")]
    [Authorize]
    public async Task<IActionResult> List(CancellationToken ct)
    {
        // The list is capped at the 100 newest rows by creation time; older releases cannot be
        // reached through this route.
        var rows = await db.DesktopReleases.AsNoTracking()
            .OrderByDescending(r => r.CreatedAtUtc).Take(100).ToListAsync(ct);
        return Ok(rows.Select(ToDto));
    }

    /// <summary>
    /// Where to PUT the installer. For an installer too big to ship inside a request body
    /// through the gateway, the admin's browser uploads straight to R2 and then registers
    /// the release by key (the route below). Only available where storage can mint
    /// presigned URLs.
    /// </summary>
    [HttpPost("api/admin/platform/desktop-releases/upload")]
    [Authorize]
    public IActionResult Upload([FromBody] DesktopUploadRequest input)
    {
        var bad = Validate(input.Flavor, input.Version);
        if (bad is not null) return Refuse(bad);
        var extension = IsApk(input.Flavor) ? ".apk" : ".exe";
        // Size limits are 1,000,000 to 1,500,000,000 bytes; a file under 1 MB is refused. The
        // extension must match the flavor: .apk for mobile and android, .exe otherwise.
        if (!input.FileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ||
            input.SizeBytes is < 1_000_000 or > 1_500_000_000)
            return Refuse(input.Flavor == AndroidFlavor
                ? "Upload the cloud phone app's .apk (Cytanex-Cloud-…-universal.apk from the android build)."
                : input.Flavor == MobileFlavor
                    ? "Upload the lifetime phone app's .apk (cytanex-mobile: pnpm build:lifetime)."
                    : "Upload the Windows installer (.exe) built by `pnpm dist`.");
        // Only storage implementing IDirectUploadSigner can sign a PUT. Any other storage is
        // refused here, before a key is built.
        if (storage is not IDirectUploadSigner signer)
            return Refuse("Direct uploads need R2 storage.");

        // The browser supplies this name, so every character outside [A-Za-z0-9._-] becomes '-'.
        // For example, "My Setup (1).exe" becomes "My-Setup--1-.exe". Path.GetFileName first
        // removes any directory part, so the key stays under its flavor/version prefix.
        var safeName = Regex.Replace(Path.GetFileName(input.FileName), "[^A-Za-z0-9._-]", "-");
        var key = $"desktop/releases/{input.Flavor}/{input.Version}/{safeName}";
        // The signature binds application/octet-stream, so the browser's PUT must send that exact
        // Content-Type. The URL expires after two hours.
        return Ok(new DesktopUploadTicket(key, signer.PresignPut(key, InstallerType, TimeSpan.FromHours(2)), InstallerType));
    }

    [HttpPost("api/admin/platform/desktop-releases")]
    [Authorize]
    public async Task<IActionResult> Create([FromBody] CreateDesktopReleaseInput input, CancellationToken ct)
    {
        var bad = Validate(input.Flavor, input.Version);
        if (bad is not null) return Refuse(bad);

        // The only place a release may live is under its own flavor and version, in the
        // bucket behind the feed — never an outside URL.
        if (!input.FileKey.StartsWith($"desktop/releases/{input.Flavor}/{input.Version}/", StringComparison.Ordinal))
            return Refuse("The file does not belong to this release.");
        // SHA-512, base64 — 88 characters. electron-updater verifies what it downloads
        // against exactly this value; a release without it would be a broken one.
        if (string.IsNullOrWhiteSpace(input.Sha512) || input.Sha512.Length is < 80 or > 100)
            return Refuse("The installer's SHA-512 is missing.");
        // Uniqueness is checked per flavor within the stable channel, so the same version may
        // exist under different flavors. The check and the insert are separate steps, so two
        // simultaneous creates could both pass.
        if (await db.DesktopReleases.AnyAsync(r => r.Flavor == input.Flavor && r.Channel == "stable" && r.Version == input.Version, ct))
            return Refuse(IsApk(input.Flavor)
                ? $"Version {input.Version} of the phone app already exists. Bump the version in cytanex-mobile's app.json."
                : $"Version {input.Version} of this app already exists. Bump the version in desktop/package.json.",
                StatusCodes.Status409Conflict);

        // DesktopStoreUrls.Parse returns the link and hands out the message, which is refused as-is.
        var store = DesktopStoreUrls.Parse(input.StoreUrl, out var storeError);
        if (storeError is not null) return Refuse(storeError);
        var tooLong = NotesTooLong(input.NotesEn, input.NotesBn);
        if (tooLong is not null) return Refuse(tooLong);

        var release = new DesktopRelease
        {
            Flavor = input.Flavor,
            Version = input.Version,
            FileKey = input.FileKey,
            FileName = Path.GetFileName(input.FileName),
            SizeBytes = input.SizeBytes,
            Sha512 = input.Sha512.Trim(),
            NotesEn = Blank(input.NotesEn),
            NotesBn = Blank(input.NotesBn),
            StoreUrl = store,
            IsPublished = input.Publish,
            PublishedAtUtc = input.Publish ? DateTimeOffset.UtcNow : null
        };
        db.DesktopReleases.Add(release);
        await db.SaveChangesAsync(ct);
        return Ok(ToDto(release));
    }

    [HttpPut("api/admin/platform/desktop-releases/{id:guid}")]
    [Authorize]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdateDesktopReleaseInput input, CancellationToken ct)
    {
        var release = await db.DesktopReleases.FirstOrDefaultAsync(r => r.Id == id, ct);
        if (release is null) return NotFound();

        // Note length is checked before any field is assigned, so an overlong note leaves the
        // tracked entity untouched.
        var tooLong = NotesTooLong(input.NotesEn, input.NotesBn);
        if (tooLong is not null) return Refuse(tooLong);
        // A null field means leave the notes unchanged. An empty or whitespace-only string clears
        // them to null through Blank.
        if (input.NotesEn is not null) release.NotesEn = Blank(input.NotesEn);
        if (input.NotesBn is not null) release.NotesBn = Blank(input.NotesBn);
        // StoreUrl is re-parsed only when it is sent. A parse error refuses the whole update, and
        // nothing from this call is saved.
        if (input.StoreUrl is not null)
        {
            var store = DesktopStoreUrls.Parse(input.StoreUrl, out var storeError);
            if (storeError is not null) return Refuse(storeError);
            release.StoreUrl = store;
        }
        // Sending the current value does nothing, so a repeated publish does not move
        // PublishedAtUtc.
        if (input.IsPublished is { } publish && publish != release.IsPublished)
        {
            release.IsPublished = publish;
            // Unpublishing keeps the old PublishedAtUtc, and republishing stamps a new one. That
            // moves the release back to the head of Latest and Public, which both order by this
            // column.
            release.PublishedAtUtc = publish ? DateTimeOffset.UtcNow : release.PublishedAtUtc;
        }

        await db.SaveChangesAsync(ct);
        return Ok(ToDto(release));
    }

    /// <summary>
    /// Removes a release from the register. A published release is the one installed copies
    /// are being served from, so it must be unpublished first — deleting it would leave those
    /// updaters pointed at a file that no longer exists.
    /// </summary>
    [HttpDelete("api/admin/platform/desktop-releases/{id:guid}")]
    [Authorize]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
    {
        var release = await db.DesktopReleases.FirstOrDefaultAsync(r => r.Id == id, ct);
        if (release is null) return NotFound();
        // Published rows are refused so that Latest never returns a row whose file has been
        // removed.
        if (release.IsPublished)
            return Refuse("Unpublish it first, so no computer is mid-update from it.", StatusCodes.Status409Conflict);

        db.DesktopReleases.Remove(release);
        await db.SaveChangesAsync(ct);

        // The row goes first: a register entry without its file is the dangerous half, and a
        // file no row points at is only wasted storage.
        try
        {
            // This runs only after the row is committed. A storage failure is logged and the call
            // still answers 204.
            await storage.DeleteAsync([release.FileKey], ct);
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Desktop release {Version} deleted, but its installer {Key} could not be removed",
                release.Version, release.FileKey);
        }
        return NoContent();
    }

    // ---------- Public (no key — the desktop login page and the updater) ----------

    [HttpGet("api/public/desktop/releases")]
    [AllowAnonymous]
    [EnableRateLimiting("public-read")]
    public async Task<IActionResult> Public(CancellationToken ct)
    {
        var rows = await db.DesktopReleases.AsNoTracking()
            .Where(r => r.IsPublished && r.Channel == "stable")
            .OrderByDescending(r => r.PublishedAtUtc).Take(20).ToListAsync(ct);
        // The login page shows the newest published build of each app. `notes` are the
        // newest releases that carried any, across all four, so a phone-only shipment
        // still shows its notes.
        var lifetime = rows.Where(r => r.Flavor == "lifetime").Select(ToDto).FirstOrDefault();
        var cloud = rows.Where(r => r.Flavor == "cloud").Select(ToDto).FirstOrDefault();
        // Notes are taken from the same 20 rows in PublishedAtUtc order, so a notes entry may
        // belong to any of the four flavors, and at most 8 come back.
        var notes = rows.Where(r => r.NotesEn is not null || r.NotesBn is not null).Take(8).Select(ToDto).ToList();
        var mobile = rows.Where(r => r.Flavor == MobileFlavor).Select(ToDto).FirstOrDefault();
        var android = rows.Where(r => r.Flavor == AndroidFlavor).Select(ToDto).FirstOrDefault();
        return Ok(new PublicDesktopReleases(lifetime, cloud, notes, mobile, android));
    }

    /// <summary>
    /// The installer itself. A 302 to R2 rather than a stream through the API: the binary is
    /// large, and the updater must verify the SHA-512 over a known size — both fine on the
    /// storage provider's own host.
    /// </summary>
    [HttpGet("api/public/desktop/download/{flavor}")]
    [AllowAnonymous]
    [EnableRateLimiting("public-read")]
    public async Task<IActionResult> Download(string flavor, CancellationToken ct)
    {
        var release = await Latest(flavor, ct);
        if (release is null) return NotFound();

        // The counter is incremented in a single UPDATE statement, so concurrent downloads cannot
        // lose counts the way a read-then-save would. It runs before the redirect, so a download
        // that fails after the 302 is still counted.
        await db.DesktopReleases.Where(r => r.Id == release.Id)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.Downloads, r => r.Downloads + 1), ct);
        return Redirect(storage.PublicUrl(release.FileKey));
    }

    /// <summary>
    /// electron-updater's generic-provider manifest (`latest.yml`), re-served under OUR
    /// domain. Pointed at raw.githubusercontent.com / the R2 bucket instead, every installed
    /// app would need that host in its Content-Security-Policy `connect-src` — and one forgotten
    /// entry silently fails updates with "Refused to connect". Hosting it here keeps the
    /// updater same-origin with the API (already allowed) and frees us to host binaries
    /// anywhere. The installer is still fetched from storage, and sha512/size are the values
    /// recorded at publish time, so download integrity is unchanged.
    /// </summary>
    [HttpGet("api/public/desktop/update/{flavor}/latest.yml")]
    [AllowAnonymous]
    public async Task<IActionResult> Feed(string flavor, CancellationToken ct)
    {
        var release = await Latest(flavor, ct);
        if (release is null) return NotFound();

        var fileUrl = storage.PublicUrl(release.FileKey);
        // Both the nested files entry and the top-level path/sha512 fields are written. The size
        // uses InvariantCulture so no thousands separator goes into the YAML.
        var yml =
            $"version: {release.Version}\n" +
            "files:\n" +
            $"  - url: {fileUrl}\n" +
            $"    sha512: {release.Sha512}\n" +
            $"    size: {release.SizeBytes.ToString(System.Globalization.CultureInfo.InvariantCulture)}\n" +
            $"path: {fileUrl}\n" +
            $"sha512: {release.Sha512}\n" +
            $"releaseDate: '{(release.PublishedAtUtc ?? release.CreatedAtUtc).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture)}'\n";
        // Clients may see a newly published or unpublished release up to five minutes late. This
        // route has no rate limit, unlike the other public routes.
        Response.Headers.CacheControl = "public, max-age=300";
        return Content(yml, "text/yaml; charset=utf-8");
    }

    /// <summary>
    /// The lifetime phone app's update check: the newest published APK and its notes.
    /// The response is cached briefly so checks stay cheap server-side.
    /// </summary>
    [HttpGet("api/public/desktop/update/mobile/latest.json")]
    [AllowAnonymous]
    [EnableRateLimiting("public-read")]
    public async Task<IActionResult> MobileFeed(CancellationToken ct)
    {
        var release = await Latest(MobileFlavor, ct);
        if (release is null) return NotFound();

        Response.Headers.CacheControl = "public, max-age=300";
        return Ok(new MobileUpdateFeed(
            release.Version, storage.PublicUrl(release.FileKey), release.Sha512, release.SizeBytes,
            release.NotesEn, release.NotesBn, release.PublishedAtUtc ?? release.CreatedAtUtc));
    }

    /// <summary>
    /// Newest means the latest PublishedAtUtc, not the highest version. The release published most
    /// recently wins the feed, even if its version number is lower.
    /// </summary>
    private Task<DesktopRelease?> Latest(string flavor, CancellationToken ct) =>
        db.DesktopReleases.AsNoTracking()
            .Where(r => r.Flavor == flavor && r.Channel == "stable" && r.IsPublished)
            .OrderByDescending(r => r.PublishedAtUtc).FirstOrDefaultAsync(ct);

    private DesktopReleaseDto ToDto(DesktopRelease r) =>
        new(r.Id, r.Flavor, r.Version, r.Channel, r.FileName, r.SizeBytes, storage.PublicUrl(r.FileKey),
            r.StoreUrl, r.NotesEn, r.NotesBn, r.IsPublished, r.PublishedAtUtc, r.Downloads, r.CreatedAtUtc);

    private static string? Validate(string flavor, string version)
    {
        // Flavor matching is exact and case-sensitive, so "Cloud" is refused.
        if (Array.IndexOf(Flavors, flavor) < 0)
            return "Choose the app: lifetime (Cytanex), cloud (Cytanex Cloud), mobile (the lifetime phone app) or android (the cloud phone app).";
        // A null version is treated as empty and fails the pattern. Prerelease suffixes such as
        // 1.2.3-beta.1 pass.
        return SemVer.IsMatch(version ?? "") ? null : "Version must look like 1.2.3.";
    }

    /// <summary>4xx the admin UI can show — not GlobalExceptionHandler's pool-level 503.</summary>
    private static ObjectResult Refuse(string detail, int status = StatusCodes.Status400BadRequest) => new(new ProblemDetails
    {
        Status = status,
        Title = status == StatusCodes.Status409Conflict ? "Conflict" : "Validation failed",
        Detail = detail
    }) { StatusCode = status };

    /// <summary>Names the language whose notes run over the limit, or null when both fit.</summary>
    internal static string? NotesTooLong(string? en, string? bn)
    {
        // Bangla is checked first, so when both languages are too long only the Bangla message is
        // returned. Lengths are measured after trimming, so surrounding whitespace never counts
        // toward the 4000.
        if ((Blank(bn)?.Length ?? 0) > NotesMaxLength)
            return $"The Bangla notes are {Blank(bn)!.Length:N0} characters; keep them under {NotesMaxLength:N0}.";
        return (Blank(en)?.Length ?? 0) > NotesMaxLength
            ? $"The English notes are {Blank(en)!.Length:N0} characters; keep them under {NotesMaxLength:N0}."
            : null;
    }

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
