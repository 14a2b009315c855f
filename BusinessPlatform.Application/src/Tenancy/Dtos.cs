namespace BusinessPlatform.Application.Tenancy;

/// <summary>
/// The navigation customization, stored as the <c>nav.hidden</c> tenant setting (M.5.8). A route in
/// <see cref="HiddenRoutes"/> is hidden from that tenant's side navigation.
/// <para>
/// It CUSTOMIZES navigation; it never gates a route, an API endpoint, or a permission. Deliberately not
/// named <c>NavigationAccess</c> — that name belongs to the platform-operator (super-admin) navigation
/// tree, and "hidden" here is not "blocked". A hidden route's API access still follows the caller's
/// role permissions.
/// </para>
/// </summary>
public sealed record NavigationSettingsDto(IReadOnlyList<string> HiddenRoutes)
{
    /// <summary>The tenant-setting key this DTO is persisted under.</summary>
    public const string SettingKey = "nav.hidden";
}

/// <summary>
/// Starter-data profiles (v2.6.3) — categories and expense heads a new business opens with, instead
/// of an empty setup page.
/// </summary>
/// <remarks>
/// Two jobs, kept minimal on purpose:
/// <list type="bullet">
///   <item><description><see cref="CategoriesFor"/> seeds a new product type's categories (served by
///   <c>HomeController.ProductTypes</c>).</description></item>
///   <item><description><see cref="ExpenseHeadsFor"/> backs the compact-mode expense quick-add chips —
///   type-aware, so a food business gets daily bazar.</description></item>
/// </list>
/// No <c>ForceCreateProfile</c> re-apply in this MVP. Each business type maps to exactly one product
/// type by <c>CONSTANTS.classProductMap</c> ("users never choose types"), so the two vocabularies stay
/// aligned 1:1 — if a new Inventory type is ever added, give it profiles here rather than falling back
/// to nothing.
/// </remarks>
public static class StarterProfiles
{
    /// <summary>Generic starter categories when a business type has no profile yet.</summary>
    public const string General = "General · সাধারণ";

    /// <summary>Starter category names for a business type — empty when no profile is defined.</summary>
    public static IReadOnlyList<string> CategoriesFor(Domain.Enums.BusinessType type) => type switch
    {
        Domain.Enums.BusinessType.Grocery =>
            ["Rice & Dal · চাল-ডাল", "Oil & Spices · তেল-মসলা", "Packaged food · প্যাকেট খাবার", "Soap & Toiletries · সাবান-প্রসাধনী", "Drinks · পানীয়"],
        Domain.Enums.BusinessType.SuperShop =>
            ["Groceries · মুদি", "Fresh food · তাজা পণ্য", "Household · গৃহস্থালি", "Personal care · পার্সোনাল কেয়ার", "Drinks · পানীয়"],
        Domain.Enums.BusinessType.Pharmacy =>
            ["Tablet & Capsule · ট্যাবলেট-ক্যাপসুল", "Syrup · সিরাপ", "Injection · ইনজেকশন", "Cream & Ointment · ক্রিম-মলম", "OTC & Baby care · ওটিসি ও শিশু"],
        Domain.Enums.BusinessType.Fashion =>
            ["Men · ছেলেদের", "Women · মেয়েদের", "Kids · শিশুদের", "Fabric · থান কাপড়"],
        Domain.Enums.BusinessType.Electronics =>
            ["TV & Audio · টিভি-অডিও", "Home appliances · হোম অ্যাপ্লায়েন্স", "Fans & Lights · ফ্যান-লাইট", "Accessories · এক্সেসরিজ"],
        Domain.Enums.BusinessType.MobileShop =>
            ["Phones · মোবাইল ফোন", "Accessories · এক্সেসরিজ", "Chargers & Cables · চার্জার-ক্যাবল", "Repair parts · রিপেয়ার পার্টস"],
        Domain.Enums.BusinessType.Hardware =>
            ["Tools · যন্ত্রপাতি", "Pipes & Fittings · পাইপ-ফিটিংস", "Locks & Hinges · তালা-কবজা", "Paint · রং", "Electrical · ইলেকট্রিক"],
        Domain.Enums.BusinessType.Cosmetics =>
            ["Skin care · স্কিন কেয়ার", "Makeup · মেকআপ", "Hair care · হেয়ার কেয়ার", "Perfume · পারফিউম"],
        Domain.Enums.BusinessType.FoodShop or Domain.Enums.BusinessType.Cafe or Domain.Enums.BusinessType.Catering =>
            ["Main dishes · মেইন ডিশ", "Snacks · নাস্তা", "Drinks · পানীয়", "Desserts · মিষ্টান্ন"],
        Domain.Enums.BusinessType.Bakery =>
            ["Bread · পাউরুটি", "Cake · কেক", "Biscuits · বিস্কুট", "Sweets · মিষ্টি"],
        Domain.Enums.BusinessType.Stationery =>
            ["Books & Notebooks · বই-খাতা", "Pens · কলম", "Office supplies · অফিস সামগ্রী"],
        _ => [],
    };

    /// <summary>Starter expense-head chips (label + amount in ৳) for a business type.</summary>
    public static IReadOnlyList<(string Label, string Amount)> ExpenseHeadsFor(Domain.Enums.BusinessType type)
    {
        // These two heads are shared by every business type, including types with no category
        // profile, so the chip row is never empty. The amounts are strings, not numbers, and are
        // passed through unparsed.
        var heads = new List<(string, string)>
        {
            ("কর্মচারীর বেতন · Staff salary", "6300"),
            ("গাড়ি ভাড়া · Transport", "6000"),
        };
        // Food-type businesses get a third chip: food_general, cafe, catering, bakery, restaurant
        // and sweets. Restaurant and sweets are included here even though CategoriesFor has no
        // branch for them, so those types get the bazar chip but an empty category list.
        if (type is Domain.Enums.BusinessType.FoodShop or Domain.Enums.BusinessType.Cafe
            or Domain.Enums.BusinessType.Catering or Domain.Enums.BusinessType.Bakery
            or Domain.Enums.BusinessType.Restaurant or Domain.Enums.BusinessType.SweetConfectionery)
            heads.Add(("বাজার · Daily bazar", "6000"));
        // Each call builds a fresh list, so callers can't change what later calls return. The
        // order stays fixed: salary, then transport, then bazar when it applies.
        return heads;
    }
}
