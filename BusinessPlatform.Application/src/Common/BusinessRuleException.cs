namespace BusinessPlatform.Application.Common;

/// <summary>A broken business rule, raised as an exception.</summary>
public sealed class BusinessRuleException(string message) : Exception(message);
