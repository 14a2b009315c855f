/*
 * Tests the storage service over a local object store kept in a temp folder that is deleted on
 * dispose. One test uploads a 2000 by 1000 PNG, checks the four WebP variants for size, URL and
 * file, and then purges them by prefix. The other test stores a PDF as a plain file and shows that
 * the image path refuses the same bytes.
 */
using BusinessPlatform.Storage;
using Microsoft.Extensions.Options;
using SkiaSharp;

namespace BusinessPlatform.Tests.Storage;

public class StorageServiceTests : IDisposable
{
    /// <summary>
    /// Each test instance writes under its own temp folder, which Dispose removes.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "bp-storage-" + Guid.NewGuid().ToString("N"));
    private readonly StorageService _service;

    public StorageServiceTests()
    {
        var options = Options.Create(new StorageOptions { LocalRoot = _root, PublicUrl = "https://media.test/" });
        _service = new StorageService(new LocalObjectStorage(options), new SkiaImageProcessor());
    }

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task An_image_is_stored_in_every_webp_size_without_upscaling_and_purged_by_prefix()
    {
        using var png = new MemoryStream();
        using (var bitmap = new SKBitmap(2000, 1000))
        {
            bitmap.Erase(SKColors.SeaGreen);
            bitmap.Encode(png, SKEncodedImageFormat.Png, 100);
        }
        png.Position = 0;

        // The folder's outer slashes are dropped, so keys start with shop/logos/.
        var image = await _service.UploadImageAsync("/shop/logos/", "logo.png", png);

        Assert.StartsWith("shop/logos/", image.KeyPrefix);
        Assert.Equal(["original", "large", "medium", "thumb"], image.Variants.Select(v => v.Variant));
        Assert.Equal((2000, 1000), (image.Original.Width, image.Original.Height));
        // The large variant is 1280 wide and keeps the 2:1 shape at 640 high, and the thumb is 240
        // by 120, while the original keeps 2000 by 1000.
        Assert.Equal((1280, 640), (image.Variants[1].Width, image.Variants[1].Height));
        Assert.Equal((240, 120), (image.Variants[3].Width, image.Variants[3].Height));
        Assert.Equal($"https://media.test/{image.KeyPrefix}/thumb.webp", image.Variants[3].Url);
        Assert.Equal(image.Variants.Sum(v => v.Size), image.TotalSize);
        var thumb = await File.ReadAllBytesAsync(Path.Combine(_root, image.KeyPrefix, "thumb.webp"));
        // A WebP file is a RIFF container with the bytes WEBP at offset 8.
        Assert.Equal("WEBP", System.Text.Encoding.ASCII.GetString(thumb, 8, 4));

        // Deleting by the prefix removes all four variant files.
        Assert.Equal(4, await _service.DeleteByPrefixAsync(image.KeyPrefix + "/"));
        Assert.False(File.Exists(Path.Combine(_root, image.KeyPrefix, "original.webp")));
    }

    [Fact]
    public async Task A_file_keeps_its_bytes_and_a_plain_extension_but_a_non_image_is_refused_as_image()
    {
        var bytes = "%PDF-1.4 test"u8.ToArray();
        var file = await _service.UploadFileAsync("docs", "Invoice #12.PDF", new MemoryStream(bytes), "application/pdf");

        // The stored key replaces the name with 32 hex digits and lower-cases the extension, so
        // Invoice #12.PDF becomes docs/ followed by the id and .pdf.
        Assert.Matches("^docs/[0-9a-f]{32}\\.pdf$", file.Key);
        Assert.Equal(bytes.Length, file.Size);
        Assert.Equal(bytes, await File.ReadAllBytesAsync(Path.Combine(_root, file.Key)));

        // The same PDF bytes sent as an image throw InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => _service.UploadImageAsync("docs", "x.png", new MemoryStream(bytes)));
    }
}
