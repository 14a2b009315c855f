/*
 * Defines lowercase string tags telling whether a hardware line is a product or a bundle.
 */
namespace BusinessPlatform.Domain.Hardware;

public static class HardwareLineKinds
{
    public const string Product = "product";
    public const string Bundle = "bundle";
}
