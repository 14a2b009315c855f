namespace BusinessPlatform.Domain.Marketing;

// Where a marketing / usage event originated. Independent of the JWT audience
// so web and the desktop client both use it.
public enum ClientChannel : short
{
    /// <summary>
    /// The enum is backed by short, so new members must stay within short's range.
    /// </summary>
    Web = 0,
    Phone = 1,
    Desktop = 2
}
