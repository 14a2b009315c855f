namespace BusinessPlatform.Email;

/// <summary>Subject + HTML body produced by <see cref="IEmailTemplateRenderer"/>.</summary>
public sealed record RenderedEmail(string Subject, string HtmlBody);
