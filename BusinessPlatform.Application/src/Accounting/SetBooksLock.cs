namespace BusinessPlatform.Application.Accounting;

/// <summary>Holds or releases the books lock.</summary>
public sealed record SetBooksLock(DateOnly? LockedUpTo);
