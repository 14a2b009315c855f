using System.Globalization;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Sales-outreach message templates. This is where the text is chosen and the
/// <c>{name}</c>/<c>{shop}</c>/<c>{url}</c>/<c>{product}</c>/<c>{wa}</c>
/// placeholders are filled in. Two wordings per template (Bangla and English).
/// </summary>
internal static class OutreachTexts
{
    /// <summary>
    /// Rung keys are stored inside ladder notes and are also the keys of LadderWith and
    /// LadderPlain, so a rung added here needs an entry in both tables or TryParseLadder will
    /// reject its notes.
    /// </summary>
    public const string RungDay5 = "d5";
    public const string RungDay2 = "d2";
    public const string RungDay0 = "d0";
    public const string RungEnded3 = "e3";
    public const string RungEnded7 = "e7";

    /// <summary>
    /// The note a trial-ladder message carries: the rung, the sales total and
    /// the product count.
    /// </summary>
    public static string EncodeLadder(string rung, decimal sales, int products)
        => string.Create(
            CultureInfo.InvariantCulture,
            $"~t:{rung}|s={decimal.Truncate(sales)}|p={products}");

    /// <summary>
    /// Picks a ladder note apart again. A note that isn't a ladder note simply
    /// doesn't parse — it never throws.
    /// </summary>
    internal static bool TryParseLadder(string note, out string rung, out decimal sales, out int products)
    {
        // The out values are set before any early return, so a failed parse always yields an empty
        // rung and zeros.
        rung = string.Empty;
        sales = 0;
        products = 0;
        if (note is null || !note.StartsWith("~t:", StringComparison.Ordinal))
        {
            return false;
        }

        // Dropping the three-character "~t:" prefix leaves "rung|s=…|p=…", which must split into
        // exactly three parts.
        var parts = note[3..].Split('|');
        // Checking the rung against LadderWith here is what lets Render index LadderWith and
        // LadderPlain without a missing-key exception.
        if (parts.Length != 3 || !LadderWith.ContainsKey(parts[0]))
        {
            return false;
        }
        // Each figure part must have something after its two-character "s=" or "p=" label; the
        // label itself is skipped, not checked, so any two characters pass.
        if (parts[1].Length < 3 || parts[2].Length < 3
            || !decimal.TryParse(parts[1].AsSpan(2), NumberStyles.Number, CultureInfo.InvariantCulture, out sales)
            || !int.TryParse(parts[2].AsSpan(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out products))
        {
            return false;
        }

        // The rung is assigned only once both figures have parsed, so a partial parse never leaves
        // a rung behind.
        rung = parts[0];
        return true;
    }

    /// <summary>
    /// The trial-ladder figures as a sentence, for the email path. Null when the
    /// note is not a ladder note or records neither sales nor products.
    /// </summary>
    internal static string? LadderEmailNote(string note, string language, string? businessName)
    {
        // A ladder note with zero sales and zero products has nothing worth telling, so no email
        // sentence is produced.
        if (!TryParseLadder(note, out _, out var sales, out var products)
            || (sales <= 0 && products <= 0))
        {
            return null;
        }

        var bangla = language == "bn";
        var shop = string.IsNullOrWhiteSpace(businessName)
            ? (bangla ? "আপনার দোকানে" : "your shop")
            : businessName.Trim();
        // Sales are already whole from EncodeLadder; "#,##0" with the invariant culture groups by
        // thousands, e.g. 1234567 becomes "1,234,567".
        var revenue = sales.ToString("#,##0", CultureInfo.InvariantCulture);
        return bangla
            ? $"{shop}-এ এ পর্যন্ত ৳{revenue} বিক্রি আর {products}টি পণ্য লেখা হয়েছে। সব আপনার হিসাব, কিছুই মোছা হবে না।"
            : $"{shop} has Tk {revenue} in sales and {products} products recorded so far. It is all yours and nothing will be deleted.";
    }

    /// <summary>
    /// The message to send, filled in — or null for a template that is not
    /// known, or a blank custom message.
    /// </summary>
    /// <param name="whatsAppDigits">
    /// The bare WhatsApp help number. Null or empty when it isn't configured,
    /// in which case <c>{wa}</c> points at the dashboard instead.
    /// </param>
    public static string? Render(string templateKey, string language, string name, string businessName, string? note, string appUrl, string productName, bool forWhatsApp, string? whatsAppDigits = null)
    {
        // Any language other than exactly "bn" gets the English wording.
        var bangla = language == "bn";
        var shop = string.IsNullOrWhiteSpace(businessName)
            ? (bangla ? "আপনার দোকান" : "your shop")
            : businessName.Trim();
        // A base URL configured with a trailing slash would leave a double one
        // against the paths below.
        var url = appUrl.TrimEnd('/');

        string body;
        // Only the two trial templates can use the ladder; any other template with a ladder note
        // falls through to the plain tables below.
        if (templateKey is "OutreachTrialEnding" or "OutreachTrialEnded"
            && TryParseLadder(note ?? string.Empty, out var rung, out var sales, out var products))
        {
            // The choice rests on sales alone, so a shop with products but no sales gets the plain
            // wording, which never mentions {products}.
            var (banglaWith, englishWith) = sales > 0 ? LadderWith[rung] : LadderPlain[rung];
            body = (bangla ? banglaWith : englishWith)
                .Replace("{name}", name)
                .Replace("{shop}", shop)
                .Replace("{url}", url)
                .Replace("{sales}", decimal.Truncate(sales).ToString("#,##0", CultureInfo.InvariantCulture))
                .Replace("{products}", products.ToString(CultureInfo.InvariantCulture));
            // The ladder's own sentence already carries the numbers, so a
            // note on top would say the same thing twice.
            note = null;
        }
        else if (templateKey == "OutreachCustom")
        {
            // A blank one-off is a mistake, not a message to broadcast by accident.
            if (string.IsNullOrWhiteSpace(note))
            {
                return null;
            }
            // The null-forgiving operator is backed by the blank check just above.
            body = (bangla ? $"প্রিয় {name}, " : $"Hi {name}, ") + note!.Trim();
            note = null;
        }
        else if ((forWhatsApp && WhatsAppTexts.TryGetValue(templateKey, out var template))
            || Texts.TryGetValue(templateKey, out template))
        {
            // No configured number means there is nothing to point at, so the line
            // points at the dashboard instead.
            var whatsApp = string.IsNullOrEmpty(whatsAppDigits)
                ? $"{url}/dashboard"
                : "wa.me/" + whatsAppDigits;
            // The {wa} replacement only changes the WhatsApp help template; the other texts carry
            // no {wa}, so it does nothing there.
            body = (bangla ? template.BanglaWith : template.EnglishWith)
                .Replace("{name}", name)
                .Replace("{shop}", shop)
                .Replace("{url}", url)
                .Replace("{product}", productName)
                .Replace("{wa}", whatsApp);
        }
        else
        {
            return null;
        }

        // SMS bodies leave out the greeting wrapper, the extra note and the sign-off, which keeps
        // them short.
        if (!forWhatsApp)
        {
            return body;
        }

        // Parts are joined with blank lines, giving greeting and body, then the optional note,
        // then the sign-off.
        var parts = new List<string>
        {
            WhatsAppGreeting.Apply(body, name, bangla),
        };
        // The ladder and custom branches set note to null, so a note is only appended for the
        // fixed templates.
        if (!string.IsNullOrWhiteSpace(note))
        {
            parts.Add(note.Trim());
        }
        parts.Add(bangla
            ? "যেকোনো প্রশ্নে এই চ্যাটেই উত্তর দিন — আমরা আছি। 🙂\n— টিম {product}"
            : "Just reply here with any question — we're here. 🙂\n— Team {product}");
        // {product} is replaced once more after the join because the sign-off is added after the
        // body's own replacements.
        return string.Join("\n\n", parts).Replace("{product}", productName);
    }

    // ---- Bangla / English variants. {name} {shop} {url} {product}; {wa} is the
    // WhatsApp help number, or the dashboard when none is configured. ----
    private static readonly Dictionary<string, (string BanglaWith, string EnglishWith)> Texts = new()
    {
        ["OutreachGettingStarted"] = (
            "প্রিয় {name}, {product}-তে আপনার অ্যাকাউন্ট খোলা হয়েছে, দোকান সেটআপ বাকি। ২ মিনিটে চালু করুন: {url}/onboarding",
            "Hi {name}, your {product} account is ready but your shop isn't set up yet. It takes 2 minutes: {url}/onboarding"),
        ["OutreachAddProducts"] = (
            "{name}, {shop} তৈরি। আগে যার কাছে পাবেন, তার নাম আর বাকি লিখুন (৩০ সেকেন্ড): {url}/parties?new=1&due=1",
            "Hi {name}, {shop} is ready. Start with who owes you: a name and the amount, 30 seconds. {url}/parties?new=1&due=1"),
        // The one aimed at a paying shop, not a trial.
        ["OutreachPaidNotUsing"] = (
            "{name}, আপনার {product} প্ল্যান চালু। পণ্য আর স্টক আমরা ফ্রিতে সাজিয়ে দেব, কখন সুবিধা? {url}/dashboard",
            "Hi {name}, your {product} plan is active. We'd like to set up your items, stock and invoice design for you, free — when suits you? {url}/dashboard"),
        ["OutreachFirstSale"] = (
            "{name}, {shop}-এ পণ্য উঠেছে। এবার প্রথম বিল করুন, স্টক আর লাভ নিজেই হিসাব হবে: {url}/pos",
            "Hi {name}, your items are in {shop}. Make your first sale today — stock and profit update on their own. {url}/pos"),
        ["OutreachWeMissYou"] = (
            "{name}, {shop}-এর সব হিসাব আগের মতোই আছে। সমস্যা হলে জানান, ৫ মিনিটে ঠিক করে দেব: {url}/dashboard",
            "Hi {name}, everything in {shop} is still there. If something got in the way, tell us — most fixes take 5 minutes. {url}/dashboard"),
        ["OutreachTrialEnding"] = (
            "{name}, ট্রায়াল শেষ হচ্ছে। {shop}-এর হিসাব মোছা হবে না। প্ল্যান: {url}/billing?src=sms_trial_ending",
            "Hi {name}, your {product} free trial is coming to an end. Nothing in {shop} will be deleted. See the plans and prices: {url}/billing?src=sms_trial_ending"),
        ["OutreachWelcomeHelp"] = (
            "{name}, {product}-এ স্বাগতম! পণ্যের লিস্টের ছবি হোয়াটসঅ্যাপ করুন, ফ্রিতে তুলে দেব: {wa}",
            "Hi {name}, welcome to {product}! WhatsApp us a photo of your product list and we will load it free, or book a free 15-minute session: {wa}"),
        ["OutreachTrialEnded"] = (
            "{name}, ট্রায়াল শেষ, তবু {shop}-এর হিসাব আছে। প্ল্যান নিলে সব খুলবে: {url}/billing?src=sms_trial_ended",
            "Hi {name}, your trial ended but nothing in {shop} was deleted. Choose a plan and it all opens again. {url}/billing?src=sms_trial_ended"),
    };

    // WhatsApp copy — longer, for the templates that have one.
    private static readonly Dictionary<string, (string BanglaWith, string EnglishWith)> WhatsAppTexts = new()
    {
        ["OutreachWelcomeHelp"] = (
            "প্রিয় {name}, {product}-এ {shop} খোলার জন্য ধন্যবাদ! 🙏\n\nআপনার পণ্যের লিস্ট (খাতার ছবি, এক্সেল বা দামের তালিকা, যা আছে) এখানে পাঠিয়ে দিন — আমরা ফ্রিতে আপনার দোকানে তুলে দেব।\n\nআর চাইলে ১৫ মিনিটের একটা ১-টু-১ সেশনে (ফোন বা হোয়াটসঅ্যাপ ভিডিও) দেখিয়ে দিই কীভাবে বিল, স্টক আর বাকির হিসাব রাখবেন। আপনার কখন সুবিধা?",
            "Hi {name}, thank you for opening {shop} on {product}! 🙏\n\nSend us your product list here (a photo of your register, an Excel file or a price list, whatever you have) and we will load it into your shop for you, free.\n\nAnd if you like, a 15-minute one-to-one session (phone or WhatsApp video) to show you how to bill, keep stock and track dues. When would suit you?"),
    };

    // ---- Trial ladder ----
    //
    // Two wordings per rung: with a sale recorded the text names the shop's
    // figures ({sales}, {products}); without one it has nothing to count.
    private static readonly Dictionary<string, (string BanglaWith, string EnglishWith)> LadderWith = new()
    {
        [RungDay5] = (
            "{name}, আপনার ফ্রি ট্রায়ালের আর ৫ দিন বাকি। এ পর্যন্ত {shop}-এ ৳{sales} বিক্রি লিখেছেন। প্ল্যান মাসে ৳৪৯৯ থেকে (লাভ-ক্ষতি রিপোর্ট ৳৯৯৯ প্ল্যানে): {url}/billing?src=sms_trial_ending",
            "{name}, 5 days of your free trial are left. You have recorded Tk {sales} in sales in {shop} so far. Plans from Tk 499/month (the profit report is on the Tk 999 plan): {url}/billing?src=sms_trial_ending"),
        [RungDay2] = (
            "{name}, ট্রায়াল শেষ হতে আর ২ দিন। {shop}-এ ৳{sales} বিক্রি আর {products}টি পণ্য লেখা আছে। প্ল্যান না নিলে বিল করা বন্ধ থাকবে, কিছু মোছা হবে না। প্ল্যান দেখুন: {url}/billing?src=sms_trial_ending",
            "{name}, 2 days left in your trial. {shop} has Tk {sales} in sales and {products} products recorded. Without a plan billing stops, but nothing is deleted. See plans: {url}/billing?src=sms_trial_ending"),
        [RungDay0] = (
            "{name}, আপনার ফ্রি ট্রায়াল ২৪ ঘণ্টার মধ্যে শেষ হবে। {shop}-এর ৳{sales} বিক্রির হিসাব নিরাপদ আছে, কিছু মোছা হবে না। আবার বিল করতে প্ল্যান লাগবে: {url}/billing?src=sms_trial_ending",
            "{name}, your free trial ends within 24 hours. The Tk {sales} of sales in {shop} is safe and nothing is deleted. You need a plan to bill again: {url}/billing?src=sms_trial_ending"),
        [RungEnded3] = (
            "{name}, ট্রায়াল শেষ হয়েছে কিন্তু {shop}-এর ৳{sales} বিক্রির হিসাব আছে, কিছুই মোছা হয়নি। প্ল্যান নিলেই আবার বিল করতে পারবেন: {url}/billing?src=sms_trial_ended",
            "{name}, your trial ended but the Tk {sales} of sales in {shop} is still there, nothing was deleted. Choose a plan and you can bill again: {url}/billing?src=sms_trial_ended"),
        [RungEnded7] = (
            "{name}, {shop}-এর হিসাব এখনও আমাদের কাছে নিরাপদ আছে। দাম, বিকাশে পেমেন্ট বা ব্যবহারে কিছু আটকে থাকলে জানান, আমরা সাহায্য করব: {url}/billing?src=sms_trial_ended",
            "{name}, your {shop} records are still safe with us. If something is in the way (the price, paying by bKash, how to use it), tell us and we will help: {url}/billing?src=sms_trial_ended"),
    };

    /// <summary>
    /// This table is used when no sale is recorded; it needs the same rung keys as LadderWith,
    /// since TryParseLadder only checks LadderWith.
    /// </summary>
    private static readonly Dictionary<string, (string BanglaWith, string EnglishWith)> LadderPlain = new()
    {
        [RungDay5] = (
            "{name}, আপনার ফ্রি ট্রায়ালের আর ৫ দিন বাকি। {shop}-এ এখনও বিক্রি লেখা হয়নি। প্রথম বিলটি লিখে দেখুন: {url}/pos। প্ল্যান ও দাম: {url}/billing?src=sms_trial_ending",
            "{name}, 5 days of your free trial are left and no sales are recorded in {shop} yet. Try your first bill: {url}/pos. Plans and prices: {url}/billing?src=sms_trial_ending"),
        [RungDay2] = (
            "{name}, ট্রায়াল শেষ হতে আর ২ দিন। প্ল্যান না নিলে বিল করা বন্ধ থাকবে, {shop}-এর কিছু মোছা হবে না। প্ল্যান দেখুন: {url}/billing?src=sms_trial_ending",
            "{name}, 2 days left in your trial. Without a plan billing stops, but nothing in {shop} is deleted. See plans: {url}/billing?src=sms_trial_ending"),
        [RungDay0] = (
            "{name}, আপনার ফ্রি ট্রায়াল ২৪ ঘণ্টার মধ্যে শেষ হবে। {shop}-এর কিছু মোছা হবে না। আবার বিল করতে প্ল্যান লাগবে: {url}/billing?src=sms_trial_ending",
            "{name}, your free trial ends within 24 hours. Nothing in {shop} is deleted. You need a plan to bill again: {url}/billing?src=sms_trial_ending"),
        [RungEnded3] = (
            "{name}, ট্রায়াল শেষ হয়েছে কিন্তু {shop}-এর কিছুই মোছা হয়নি। প্ল্যান নিলেই আবার বিল করতে পারবেন: {url}/billing?src=sms_trial_ended",
            "{name}, your trial ended but nothing in {shop} was deleted. Choose a plan and you can bill again: {url}/billing?src=sms_trial_ended"),
        [RungEnded7] = (
            "{name}, {shop}-এর হিসাব এখনও আমাদের কাছে নিরাপদ আছে। দাম, বিকাশে পেমেন্ট বা ব্যবহারে কিছু আটকে থাকলে জানান, আমরা সাহায্য করব: {url}/billing?src=sms_trial_ended",
            "{name}, your {shop} records are still safe with us. If something is in the way (the price, paying by bKash, how to use it), tell us and we will help: {url}/billing?src=sms_trial_ended"),
    };
}
