/*
 * Catalogue category that forms a tree through a nullable parent link and its Children collection.
 */
using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Catalog;

public class Category : TenantSoftDeleteEntity
{
    public string Name { get; set; } = null!;
    /// <summary>
    /// Null marks a top-level category.
    /// </summary>
    public Guid? ParentId { get; set; }
    public Category? Parent { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;

    public ICollection<Category> Children { get; set; } = [];
}
