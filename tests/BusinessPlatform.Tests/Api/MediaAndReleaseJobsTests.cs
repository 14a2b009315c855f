/*
 * Checks uploaded images, the sync long-poll and the desktop release register through the running
 * program. The image test encodes a tiny PNG in memory with SkiaSharp, uploads it, and compares
 * the file under the configured local storage root with the bytes served at the returned url. The
 * sync test parks a wait on the current version and shows that a party write ends it. The release
 * tests create a release as super admin through CreateReleaseAsync and delete it at the end.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BusinessPlatform.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SkiaSharp;

namespace BusinessPlatform.Tests.Api;

/// <summary>Uploaded media served back by the program, the sync change wait, and the desktop release register.</summary>
[Collection(nameof(ProgramHost))]
public sealed class MediaAndReleaseJobsTests(ProgramHost host)
{
    [Fact]
    public async Task An_image_uploaded_to_the_local_folder_is_served_at_its_url()
    {
        using var bitmap = new SKBitmap(4, 3);
        bitmap.Erase(SKColors.OrangeRed);
        using var png = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100);
        // The image goes in the form field named file, with a png content type.
        var form = new MultipartFormDataContent { { new ByteArrayContent(png.ToArray()) { Headers = { ContentType = new("image/png") } }, "file", "dot.png" } };

        var asset = await ProgramHost.Json(await host.Owner.PostAsync("api/media/images", form));
        var url = asset.GetProperty("url").GetString()!;
        var storage = host.App.Services.GetRequiredService<IOptions<StorageOptions>>().Value;
        // The url is the public prefix, a slash and the stored path; e.g. with a prefix of /media,
        // the url /media/a/b.png slices to a/b.png under LocalRoot.
        var stored = await File.ReadAllBytesAsync(Path.Combine(storage.LocalRoot, url[(storage.LocalPublicUrl.Length + 1)..]));
        Assert.Equal(stored, await host.Owner.GetByteArrayAsync(url));
    }

    [Fact]
    public async Task A_sync_wait_returns_soon_after_a_party_is_written()
    {
        // A wait with v=0 comes back with the current version, which is the start point for the
        // real wait.
        var current = (await ProgramHost.Json(await host.Owner.GetAsync("api/sync/wait?v=0"))).GetProperty("v").GetInt64();
        var clock = Stopwatch.StartNew();
        // Not awaited, so the wait stays open while the write below happens.
        var wait = host.Owner.GetAsync($"api/sync/wait?v={current}");
        // The two-second pause lets the wait reach the server before the write.
        await Task.Delay(2000);
        await ProgramHost.Json(await host.Owner.PostAsJsonAsync("api/parties", new { name = "Wait Signal Traders", kind = 0, phone = "01711000018" }));

        var woke = (await ProgramHost.Json(await wait)).GetProperty("v").GetInt64();
        Assert.True(woke > current, $"v stayed {current}");
        // Finishing well under 10 seconds shows that the wait ended on the write.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), $"took {clock.Elapsed}");
    }

    [Fact]
    public async Task A_release_keeps_a_play_store_link_and_refuses_a_script_link()
    {
        var admin = await host.SuperAdminAsync();
        var release = await CreateReleaseAsync(admin, "https://play.google.com/store/apps/details?id=shop.test");
        var id = release.GetProperty("id").GetGuid();
        Assert.Equal("https://play.google.com/store/apps/details?id=shop.test", release.GetProperty("storeUrl").GetString());

        // A javascript: link is refused with 400, and the listing below shows the stored link
        // unchanged.
        var refused = await admin.PutAsJsonAsync($"api/admin/platform/desktop-releases/{id}", new { notesEn = "", notesBn = "", storeUrl = "javascript:alert(1)" });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        var listed = (await ProgramHost.Json(await admin.GetAsync("api/admin/platform/desktop-releases"))).EnumerateArray().Single(r => r.GetProperty("id").GetGuid() == id);
        Assert.Equal("https://play.google.com/store/apps/details?id=shop.test", listed.GetProperty("storeUrl").GetString());

        (await admin.DeleteAsync($"api/admin/platform/desktop-releases/{id}")).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task A_release_is_published_and_unpublished_without_sending_its_notes()
    {
        var admin = await host.SuperAdminAsync();
        var id = (await CreateReleaseAsync(admin, null)).GetProperty("id").GetGuid();

        // Only isPublished is sent, yet both notes come back as they were created.
        var published = await ProgramHost.Json(await admin.PutAsJsonAsync($"api/admin/platform/desktop-releases/{id}", new { isPublished = true }));
        Assert.True(published.GetProperty("isPublished").GetBoolean());
        Assert.Equal("What is new", published.GetProperty("notesEn").GetString());
        Assert.Equal("নতুন কী", published.GetProperty("notesBn").GetString());

        var unpublished = await ProgramHost.Json(await admin.PutAsJsonAsync($"api/admin/platform/desktop-releases/{id}", new { isPublished = false }));
        Assert.False(unpublished.GetProperty("isPublished").GetBoolean());
        (await admin.DeleteAsync($"api/admin/platform/desktop-releases/{id}")).EnsureSuccessStatusCode();
    }

    /// <summary>An unpublished phone-app release under a version no other test uses.</summary>
    private static async Task<JsonElement> CreateReleaseAsync(HttpClient admin, string? storeUrl)
    {
        // A random 9.x.y version keeps releases from different runs apart.
        var version = $"9.{Random.Shared.Next(1000, 9999)}.{Random.Shared.Next(1000, 9999)}";
        // The sha512 is 88 base64 characters ending in == padding, the length of a 64-byte digest.
        return await ProgramHost.Json(await admin.PostAsJsonAsync("api/admin/platform/desktop-releases", new
        {
            flavor = "mobile", version, fileKey = $"desktop/releases/mobile/{version}/app.apk", fileName = "app.apk",
            sizeBytes = 2_000_000L, sha512 = new string('A', 86) + "==", notesEn = "What is new", notesBn = "নতুন কী",
            storeUrl, publish = false,
        }));
    }
}
