/*
 * Input for saving one typed lookup entry, with optional code, ordering and activity.
 */
namespace BusinessPlatform.Application.Parameters;

public sealed record SaveLookup(string Type, string Name, string? Code = null, int SortOrder = 0, bool IsActive = true);
