namespace BusinessPlatform.Application.Desktop;

/// <summary>Id faktur z desktopové aplikace, ke kterým se mají dohledat odkazy.</summary>
public sealed record DesktopInvoiceLinksInput(
    Guid BusinessId,
    IReadOnlyList<Guid> InvoiceIds);

/// <summary>Dvojice faktura ↔ token odkazu.</summary>
public sealed record DesktopInvoiceLink(Guid InvoiceId, string Token);

public sealed record DesktopMergeTable(
    string Table,
    int Inserted,
    int Updated,
    int Same,
    int Kept,
    int Conflicts);

/// <summary>
/// Kind and Detail are plain strings, not an enum, so consumers match on text values.
/// </summary>
public sealed record DesktopMergeConflict(
    string Table,
    Guid Id,
    string Kind,
    string Detail);

/// <summary>
/// Stav sloučení: zda už byla změna z terminálu aplikována a zda slučování právě běží.
/// </summary>
public sealed record DesktopMergeStatus(bool Applied, bool Running);

/// <summary>
/// NeedFiles and Duplicates default to null, so readers must treat null as nothing reported, not
/// rely on an empty list. Any new optional parameter has to go after them, because positional
/// callers depend on this order.
/// </summary>
public sealed record DesktopMergeResult(
    int Inserted,
    int Updated,
    int ConflictTotal,
    IReadOnlyList<DesktopMergeTable> Tables,
    IReadOnlyList<DesktopMergeConflict> Conflicts,
    string MediaPrefix,
    bool AlreadyMerged,
    IReadOnlyList<string>? NeedFiles = null,
    IReadOnlyList<DesktopMergeDuplicate>? Duplicates = null);
