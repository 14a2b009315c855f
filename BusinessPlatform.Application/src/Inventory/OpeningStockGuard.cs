namespace BusinessPlatform.Application.Inventory;

using BusinessPlatform.Application.Common;

/// <summary>
/// The shared refusals for stock that would be put up without a buying cost or a selling price.
/// </summary>
public static class OpeningStockGuard
{
    /// <summary>
    /// The costless-opening-stock refusal, carrying <c>Error.Validation</c>.
    /// </summary>
    public static Error CostError(string item) => Error.Validation(MissingCost(item));

    /// <summary>
    /// The unpriced-opening-stock refusal, carrying <c>Error.Validation</c>.
    /// </summary>
    /// <param name="item">The item the refused row belongs to.</param>
    public static Error SalePriceError(string item) => Error.Validation(MissingSalePrice(item));

    /// <summary>
    /// The prose refusal an opening-stock line gets without a cost; its value goes to the owner's
    /// capital, so it cannot land unpriced.
    /// </summary>
    public static string MissingCost(string item) =>
        $"'{item}' এর কেনা দাম লিখুন — শুরুর মাল দাম ছাড়া সংরক্ষণ করা যাবে না। মালের দাম (কেনা দাম × পরিমাণ) মালিকের মূলধন হিসেবে যোগ হবে। " +
        $"Enter the buying cost of '{item}' — opening stock cannot be saved without a cost; its value goes to the owner's capital.";

    /// <summary>
    /// The prose refusal a line gets when the item whose stock is being opened has no selling price.
    /// </summary>
    public static string MissingSalePrice(string item) =>
        $"'{item}' এর বিক্রয়মূল্য লিখুন — মাল থাকলে বিক্রয়মূল্য ছাড়া সংরক্ষণ করা যাবে না। " +
        $"Enter a selling price for '{item}' — an item whose stock is being opened must be priced.";

    /// <summary>
    /// <see cref="MissingSalePrice"/>, for a user who cannot change prices: it also says to ask
    /// the shop owner to set the price.
    /// </summary>
    public static string AskOwnerSalePrice(string item) =>
        $"'{item}' এর বিক্রয়মূল্য লিখুন — মাল থাকলে বিক্রয়মূল্য ছাড়া সংরক্ষণ করা যাবে না। বিক্রয়মূল্য বদলানোর অনুমতি আপনার নেই; মালিককে দাম ঠিক করতে বলুন। " +
        $"Enter a selling price for '{item}' — an item whose stock is being opened must be priced; you can't change prices yourself, so ask the shop owner to set it.";
}
