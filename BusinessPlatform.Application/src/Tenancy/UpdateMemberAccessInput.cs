namespace BusinessPlatform.Application.Tenancy;

using BusinessPlatform.Application.Common;

/// <summary>One member's overrides.</summary>
public sealed record UpdateMemberAccessInput(string? RoleName, IReadOnlyList<string> Grants, IReadOnlyList<string> Denies);
