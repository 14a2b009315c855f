namespace BusinessPlatform.Application.Parameters;

/// <summary>One lookup row as the parameter editor shows it.</summary>
public sealed record LookupDto(Guid Id, string Type, string Name, string? Code, int SortOrder, bool IsActive);
