/*
 * Declares two immutable value records: tutorial upload file details, and a key, upload URL and
 * content type.
 */
namespace BusinessPlatform.Application.Marketing;

public sealed record TutorialUploadRequest(string Kind, string FileName, string ContentType, long SizeBytes);
public sealed record TutorialUploadTicket(string Key, string UploadUrl, string ContentType);
