/*
 * Request records for a list of messages, each pairing a To value with a body.
 */
namespace BusinessPlatform.Api.Controllers;

public sealed record SmsRelayRequest(IReadOnlyList<SmsRelayMessage> Messages);
public sealed record SmsRelayMessage(string To, string Body);
