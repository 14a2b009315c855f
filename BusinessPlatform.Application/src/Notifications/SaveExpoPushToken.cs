namespace BusinessPlatform.Application.Notifications;

/// <summary>The current user's own Expo push token (from the mobile app).</summary>
public sealed record SaveExpoPushToken(string Token, string? DeviceName);
