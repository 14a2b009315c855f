/*
 * Request record carrying a single SMS message body as text.
 */
namespace BusinessPlatform.Api.Controllers;

public sealed record SmsMeasureRequest(string Body);
