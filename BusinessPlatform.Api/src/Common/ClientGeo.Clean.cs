namespace BusinessPlatform.Api.Common;

public sealed partial record ClientGeo
{
    /// <summary>Trimmed and cut to <paramref name="max"/> characters; blank input becomes null.</summary>
    private static string? Clean(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }
}
