using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.WebUtilities;

namespace BusinessPlatform.Tests.Api;

/// <summary>Google Drive backup through the program, against the Drive stand-in that ProgramHost starts.</summary>
[Collection(nameof(ProgramHost))]
public sealed class DriveBackupJobsTests(ProgramHost host)
{
    [Fact]
    public async Task A_drive_connected_through_consent_keeps_a_copy_that_lists_restores_and_disconnect_revokes()
    {
        // An owner and a business of their own, since a restore replaces the business's data.
        var owner = await ProgramHost.SignUpAsync(host.App, "driveowner1", "driveowner@shop.test");
        (await owner.PostAsJsonAsync("api/onboarding/init", new { email = "driveowner@shop.test", fullName = "Drive Owner" })).EnsureSuccessStatusCode();
        var business = (await ProgramHost.Json(await owner.PostAsJsonAsync("api/businesses", new { name = "Drive Shop", type = 1 }))).GetProperty("id").GetGuid();
        owner.DefaultRequestHeaders.Add("X-Business-Id", business.ToString());
        var kept = await ProgramHost.Json(await owner.PostAsJsonAsync("api/parties", new { name = "Kept Traders", kind = 0, phone = "01711000101" }));

        // The consent step sends the browser back with a code, which the page hands to connect.
        var url = (await ProgramHost.Json(await owner.GetAsync($"api/google-drive/{business}/authorize-url"))).GetProperty("url").GetString()!;
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var consent = await browser.GetAsync(url);
        Assert.Equal(HttpStatusCode.Redirect, consent.StatusCode);
        var back = QueryHelpers.ParseQuery(consent.Headers.Location!.Query);
        var status = await ProgramHost.Json(await owner.PostAsJsonAsync("api/google-drive/connect",
            new { code = back["code"].ToString(), state = back["state"].ToString() }));
        Assert.True(status.GetProperty("connected").GetBoolean());
        Assert.Equal(host.Drive.Email, status.GetProperty("accountEmail").GetString());

        // The backup worker takes the copy (its first pass comes two minutes after the start).
        await ProgramHost.Json(await owner.PostAsync($"api/google-drive/{business}/backup-now", null));
        var upload = await host.Drive.Uploads.WaitForAsync(f => f.Name.StartsWith("Drive Shop"), TimeSpan.FromMinutes(4));
        var copy = Assert.Single((await ProgramHost.Json(await owner.GetAsync($"api/google-drive/{business}/copies"))).EnumerateArray());
        Assert.Equal(upload.Id, copy.GetProperty("id").GetString());
        Assert.Equal(upload.Content!.Length, copy.GetProperty("sizeBytes").GetInt64());

        // The restore brings back the copy: a party made after it is gone, the one before it stays.
        var later = await ProgramHost.Json(await owner.PostAsJsonAsync("api/parties", new { name = "Later Traders", kind = 0, phone = "01711000102" }));
        var restored = await ProgramHost.Json(await owner.PostAsJsonAsync($"api/google-drive/{business}/restore",
            new { fileId = upload.Id, confirmName = "Drive Shop" }));
        Assert.Equal("Drive Shop", restored.GetProperty("businessName").GetString());
        var parties = await owner.GetStringAsync("api/parties");
        Assert.Contains(kept.GetProperty("id").GetGuid().ToString(), parties);
        Assert.DoesNotContain(later.GetProperty("id").GetGuid().ToString(), parties);

        // Disconnecting revokes the sign-in at Google.
        Assert.Equal(HttpStatusCode.NoContent, (await owner.DeleteAsync($"api/google-drive/{business}")).StatusCode);
        await host.Drive.Revoked.WaitForAsync();
    }
}
