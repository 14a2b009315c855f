namespace BusinessPlatform.Email;

/// <summary>A rendered email.</summary>
public sealed record EmailMessage
{
    /// <summary>
    /// Used as both the display name and the address when Name is null; an address ending in
    /// ".cytanex" makes SendAsync return false without connecting.
    /// </summary>
    public required EmailAddress             To        { get; init; }
    public required string                   Subject   { get; init; }
    public required string                   HtmlBody  { get; init; }
    /// <summary>Plain-text alternative. When absent, a stripped-down version of the HTML is sent.</summary>
    public string?                           TextBody  { get; init; }

    /// <summary>
    /// Null and empty lists are treated the same: BuildMime adds no Cc, Bcc or attachment parts for
    /// either.
    /// </summary>
    public IReadOnlyList<EmailAddress>? Cc { get; init; }
    public IReadOnlyList<EmailAddress>? Bcc { get; init; }
    public EmailAddress?                     ReplyTo   { get; init; }
    public IReadOnlyList<EmailAttachment>?   Attachments { get; init; }
}
