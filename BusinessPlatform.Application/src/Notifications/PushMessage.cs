/*
 * Push payload record where only Title is required and the other fields are nullable.
 */
namespace BusinessPlatform.Application.Notifications;

public sealed record PushMessage(string Title, string? Body, string? Url, string? Tag);
