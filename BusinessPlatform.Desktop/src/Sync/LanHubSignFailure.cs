namespace BusinessPlatform.Desktop.Sync;

/// <summary>Why a signed request was refused.</summary>
public enum LanHubSignFailure { None, BadSignature, ClockSkew }
