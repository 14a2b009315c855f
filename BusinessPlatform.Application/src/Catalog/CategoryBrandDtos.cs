namespace BusinessPlatform.Application.Catalog;

/// <summary>A product category for the category tree + dropdowns.</summary>
public sealed record CategoryDto(Guid Id, string Name, Guid? ParentId, int SortOrder, bool IsActive);

/// <summary>Create/update a category. <paramref name="ParentId"/> is null for a top-level one.</summary>
public sealed record SaveCategory(string Name, Guid? ParentId, int SortOrder = 0, bool IsActive = true);

/// <summary>A product brand for the Brand dropdown.</summary>
public sealed record BrandDto(Guid Id, string Name, bool IsActive);

/// <summary>Create/update a brand.</summary>
public sealed record SaveBrand(string Name, bool IsActive = true);
