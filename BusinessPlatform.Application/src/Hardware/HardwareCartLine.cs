namespace BusinessPlatform.Application.Hardware;

/// <summary>
/// One client-submitted cart line, identified by <see cref="Kind"/> +
/// <see cref="Id"/>; the client never supplies a price.
/// </summary>
public sealed record HardwareCartLine(
    string Kind,
    Guid Id,
    int Quantity);
