using System.Text.Json;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Media;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BusinessPlatform.Domain.Tenancy;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class BusinessDataWipeService
{
    private Task<List<MediaRow>> MediaRowsAsync(Guid businessId, CancellationToken ct)
        => _db.Set<MediaAsset>().IgnoreQueryFilters().Where(m => m.BusinessId == businessId)
            .Select(m => new MediaRow(m.StorageKey, m.VariantsJson, m.Url, m.OwnerType, m.Kind))
            .ToListAsync(ct);

    /// <summary>Every blob key a media row owns: its stored object (for an image, each size under its
    /// key folder, as MediaService.DeleteAsync removes them) plus each image variant.</summary>
    private static IEnumerable<string> KeysOf(MediaRow m)
    {
        if (!string.IsNullOrWhiteSpace(m.StorageKey))
            foreach (var k in m.Kind == MediaKind.Image ? ImageVariants.All.Select(v => $"{m.StorageKey}/{v.Name}.webp") : [m.StorageKey])
                yield return k;
        foreach (var k in VariantKeys(m.VariantsJson)) yield return k;
    }

    /// <summary>The blob keys recorded in a media row's image-variant JSON.</summary>
    internal static IEnumerable<string> VariantKeys(string? variantsJson)
    {
        // Variants that are empty or that fail to parse give no keys rather than failing the wipe;
        // those blobs are simply not queued.
        if (string.IsNullOrWhiteSpace(variantsJson)) yield break;
        ImageVariant[]? variants;
        try { variants = JsonSerializer.Deserialize<ImageVariant[]>(variantsJson); }
        catch (JsonException) { yield break; }
        // A JSON null array, or entries with a blank key, give nothing.
        foreach (var k in variants?.Select(v => v.Key) ?? [])
            if (!string.IsNullOrWhiteSpace(k)) yield return k;
    }
}
