namespace BusinessPlatform.Application.Tenancy;

/// <summary>How deep a business-preparation write goes. Transactions stops where the history
/// does, at products and goods; All adds the registry under it — shops, purchasers and
/// suppliers. Scoping decides the writer, never the column fill: we write what we know, the
/// same way every tenant entry point writes it (<c>IDataService.Create</c>).</summary>
public enum BusinessDataScope
{
    /// <summary>
    /// Stops at products and goods; the registry above them is left untouched.
    /// </summary>
    Transactions,
    /// <summary>
    /// Includes everything Transactions writes, plus shops, purchasers and suppliers.
    /// </summary>
    All,
}
