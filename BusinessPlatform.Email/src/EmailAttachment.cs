namespace BusinessPlatform.Email;

/// <summary>File attached to a <see cref="EmailMessage"/>.</summary>
/// <param name="FileName">Name shown to the recipient (e.g. "Business Platform Setup 2.7.1.exe").</param>
/// <param name="Content">Raw bytes of the file.</param>
/// <param name="ContentType">MIME type, e.g. "application/octet-stream".</param>
public sealed record EmailAttachment(string FileName, string ContentType, byte[] Content);
