namespace BusinessPlatform.Email;

/// <summary>A mailbox: the address, and the display name shown with it (the address when null).</summary>
public sealed record EmailAddress(string Address, string? Name = null);
