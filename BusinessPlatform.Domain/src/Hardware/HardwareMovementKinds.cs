namespace BusinessPlatform.Domain.Hardware;

// StockMovement.Kind for hardware-shop movements. Sale / cancel key the
// partial unique indexes (_001) that make sale & cancel one-shot per order.
public static class HardwareMovementKinds
{
    public const string Opening = "opening";
    public const string Receive = "receive";
    public const string Adjust = "adjust";
    /// <summary>
    /// Partial unique indexes key on Sale and Cancel, so renaming either string drops the guard
    /// that makes them one-shot per order.
    /// </summary>
    public const string Sale = "sale";
    public const string Cancel = "cancel";
    public const string Cost = "cost";
}
