/*
 * Immutable records describe a stored media file and its sized variants.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Media;

public sealed record MediaVariantDto(string Variant, string Url, int Width, int Height, long Size);

/// <summary>
/// Width and Height are nullable here, unlike on each variant.
/// </summary>
public sealed record MediaAssetDto(
    Guid Id,
    string Url,
    string FileName,
    string ContentType,
    long SizeBytes,
    MediaKind Kind,
    int? Width,
    int? Height,
    IReadOnlyList<MediaVariantDto> Variants);
