namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// NotesEn, NotesBn and IsPublished may be null (left unchanged), and StoreUrl is null when omitted.
/// </summary>
public sealed record UpdateDesktopReleaseInput(string? NotesEn, string? NotesBn, bool? IsPublished, string? StoreUrl = null);
