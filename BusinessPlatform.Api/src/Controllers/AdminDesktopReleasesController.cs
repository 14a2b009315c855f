using System;

namespace BusinessPlatform.Api.Controllers;

/// <summary>Public shape of a desktop release row.</summary>
public sealed record DesktopReleaseDto(
    Guid Id,
    string Flavor,
    string Version,
    string Channel,
    string FileName,
    long SizeBytes,
    string Url,
    string? StoreUrl,
    string? NotesEn,
    string? NotesBn,
    bool IsPublished,
    DateTimeOffset? PublishedAtUtc,
    int Downloads,
    DateTimeOffset CreatedAtUtc);

/// <summary>Request body for minting a presigned upload URL.</summary>
public sealed record DesktopUploadRequest(
    string Flavor,
    string Version,
    string FileName,
    long SizeBytes);

/// <summary>Response body for the presigned-upload mint endpoint.</summary>
public sealed record DesktopUploadTicket(
    string Key,
    string UploadUrl,
    string ContentType);

/// <summary>Input DTO for the register-release command.</summary>
public sealed record CreateDesktopReleaseInput(
    string Flavor,
    string Version,
    string FileKey,
    string FileName,
    long SizeBytes,
    string? Sha512,
    string? NotesEn,
    string? NotesBn,
    string? StoreUrl,
    bool Publish);
