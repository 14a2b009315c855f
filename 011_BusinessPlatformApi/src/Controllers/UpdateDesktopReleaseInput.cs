namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// IsPublished may be null, and StoreUrl is null when omitted.
/// </summary>
public sealed record UpdateDesktopReleaseInput(string NotesEn, string NotesBn, bool? IsPublished, string? StoreUrl = null);
