namespace BusinessPlatform.Domain.Hardware;

/// <summary>
/// Canonical hardware catalogue kinds. These are the only values the public
/// /marketing/hardware reader + the admin CMS expect to see.
/// </summary>
public static class HardwareKinds
{
    /// <summary>
    /// These strings are stored in HardwareProduct.Kind; renaming one orphans existing rows.
    /// </summary>
    public const string PosPrinter        = "pos_printer";
    public const string LabelPrinter      = "label_printer";
    public const string TwoInOnePrinter   = "two_in_one_printer";
    public const string Printer           = "printer";
    public const string Scanner           = "scanner";
    public const string CashDrawer        = "cash_drawer";
    public const string ScannerStand      = "scanner_stand";
    public const string PaperRoll         = "paper_roll";
    public const string StickerRoll       = "sticker_roll";
    public const string Other             = "other";

    /// <summary>All accepted canonical kinds. Reader falls back to "other" for unknown.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        PosPrinter, LabelPrinter, TwoInOnePrinter, Printer, Scanner,
        CashDrawer, ScannerStand, PaperRoll, StickerRoll, Other,
    ];

    /// <summary>
    /// A null kind returns false here rather than throwing.
    /// </summary>
    public static bool IsKnown(string kind) => kind is not null && All.Contains(kind);
}
