/*
 * Holds a fixed catalogue of messaging campaign templates and a lookup by key. Each string
 * constant is the key of exactly one entry in All. Each entry pairs a title, a staff note, a
 * "service" or "marketing" category, a set of delivery channels and an audience filter with a
 * Bengali and an English subject and body and an in-app path. Bodies carry curly-brace tokens such
 * as {name}, {shop}, {plan} or {offerCode}, and a few carry square-bracket text meant to be
 * rewritten by hand. Find matches a key against All by exact ordinal comparison, so passing any of
 * the constants always returns its entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BusinessPlatform.Domain.Messaging;

namespace BusinessPlatform.Application.Messaging;

/// <summary>
/// Has no mutable state and no setup step. The constants are compile-time values and All is built
/// once by the static initializer, so Find can be called at any point.
/// </summary>
public static class CampaignTemplates
{
    /// <summary>
    /// Find compares these string values, not the constant names, so the values must stay distinct:
    /// Find returns the first match, and a duplicate would hide every later entry with that key.
    /// TrialEnding filters on status "trial_ending" with 2, the same two days its note describes.
    /// It is one of the three "service" entries.
    /// </summary>
    public const string TrialEnding = "trial_ending_2d";
    /// <summary>
    /// The value "trial_ended_offer" belongs to this constant, not to TrialEndedOffer, whose value
    /// is "trial_ended_offer_code". So Find("trial_ended_offer") returns this entry, which has no
    /// {offerCode} token. Its filter is "trial_ended_unpaid" with 14.
    /// </summary>
    public const string TrialEndedUnpaid = "trial_ended_offer";
    /// <summary>
    /// Filters on "paid_lapsed" with 30. OldPaidWinBack uses the separate status "paid_lapsed_long"
    /// with 90, so the two are told apart by status, not only by the number.
    /// </summary>
    public const string LapsedWinBack = "lapsed_winback";
    /// <summary>
    /// The three inactivity templates leave the status argument null and put their day count (7, 14
    /// or 30) in the sixth filter argument. The trial and payment templates put their number in the
    /// fifth argument instead.
    /// </summary>
    public const string Inactive7 = "inactive_7d";
    /// <summary>
    /// Channels are InApp, Push and Sms, which adds Sms to what Inactive7 uses.
    /// </summary>
    public const string Inactive14 = "inactive_14d";
    /// <summary>
    /// Sends only by Mail and Sms, with no InApp or Push, unlike the 7- and 14-day templates.
    /// </summary>
    public const string Inactive30 = "inactive_30d";
    /// <summary>
    /// Selects its audience through the seventh filter argument, "no_sale", with every earlier
    /// optional slot null. NoShopFreeSetup uses the same slot with "no_shop".
    /// </summary>
    public const string NoSaleYet = "no_sale_yet";
    /// <summary>
    /// The body carries square-bracket text to replace. So do YearlyUpgrade and PlanUpgrade, and
    /// FestivalOffer also has it in both subjects. The audience "paying_active" is shared with
    /// YearlyUpgrade, PlanUpgrade, DuesFeature and ReferralAsk.
    /// </summary>
    public const string NewFeature = "new_feature";
    /// <summary>
    /// Second "service" entry, filtering "renewing_soon" with 3. The body fills the plan's end date
    /// from the {trialEnd} token, the same token the trial templates use.
    /// </summary>
    public const string RenewalReminder = "renewal_reminder";
    /// <summary>
    /// The only filter built from "leads" alone; every other template passes "accounts" first. Its
    /// path is "/register", where the others point at in-app pages.
    /// </summary>
    public const string FinishSignup = "lead_finish_signup";
    /// <summary>
    /// Uses PushMailSms | CampaignChannels.Whatsapp, which sets all five channel flags that appear
    /// in this class. Its audience is picked by "no_shop" in the seventh filter slot.
    /// </summary>
    public const string NoShopFreeSetup = "no_shop_free_setup";
    /// <summary>
    /// Filters on "in_trial" with no number, so the fifth argument is left to the constructor's
    /// default.
    /// </summary>
    public const string TrialFirstWeek = "trial_first_week";
    /// <summary>
    /// Uses the same "trial_ending" status as TrialEnding. The two filters differ only in the
    /// number, 3 here against 2. This entry also adds Whatsapp and carries {offerCode} in both
    /// bodies.
    /// </summary>
    public const string TrialEndingOffer = "trial_ending_offer";
    /// <summary>
    /// Shares "trial_ended_unpaid" with TrialEndedUnpaid (14), NeverPaidOld (no number) and
    /// FestivalOffer (no number). Here the number is 30, matching the 30 days in its note.
    /// </summary>
    public const string TrialEndedOffer = "trial_ended_offer_code";
    /// <summary>
    /// Filter "trial_ended_unpaid" with no number, unlike the 14- and 30-day entries on the same
    /// status. Channels are Mail, Sms and Whatsapp only.
    /// </summary>
    public const string NeverPaidOld = "never_paid_old";
    /// <summary>
    /// The only template that sets the third filter argument. The array { "Monthly" } is added
    /// alongside "paying_active", so it narrows the audience that the other paying templates use.
    /// </summary>
    public const string YearlyUpgrade = "yearly_upgrade";
    /// <summary>
    /// Same filter and channels as NewFeature; only the texts and the "/billing" path differ.
    /// </summary>
    public const string PlanUpgrade = "plan_upgrade";
    /// <summary>
    /// Filters on "paying_active" and links to "/parties/dues", a path no other template uses.
    /// </summary>
    public const string DuesFeature = "dues_feature";
    /// <summary>
    /// Filters on "paying_active" and links to "/affiliate". Its channels are the same four as
    /// YearlyUpgrade: InApp, Push, Mail and Whatsapp.
    /// </summary>
    public const string ReferralAsk = "referral_ask";
    /// <summary>
    /// Filters on "paid_lapsed_long" with 90, and its bodies carry {offerCode}. The filter is
    /// spread over its own line in the entry.
    /// </summary>
    public const string OldPaidWinBack = "old_paid_winback";
    /// <summary>
    /// Filters on "cancelled" with no number and sends by Mail and Whatsapp only. Neither body uses
    /// {offerCode}.
    /// </summary>
    public const string CancelledFeedback = "cancelled_feedback";
    /// <summary>
    /// Third "service" entry and the only one that fills the eighth and ninth filter arguments,
    /// "any" and 15. The status and every slot before them are null. Neither body uses {shop}.
    /// </summary>
    public const string CloudSyncRenew = "cloud_sync_renew";
    /// <summary>
    /// The filter is the same as NeverPaidOld's: "trial_ended_unpaid" with no number. The two
    /// differ in texts, in channels (this one adds InApp and Push) and in carrying {offerCode}.
    /// </summary>
    public const string FestivalOffer = "festival_offer";

    /// <summary>
    /// Private by default. It is the four base channels joined with |, so entries extend it in the
    /// same way. For example, PushMailSms | CampaignChannels.Whatsapp sets InApp, Push, Mail, Sms
    /// and Whatsapp. Being const, it is fixed at compile time and available before All is built.
    /// </summary>
    const CampaignChannels PushMailSms = CampaignChannels.InApp | CampaignChannels.Push | CampaignChannels.Mail | CampaignChannels.Sms;

    /// <summary>
    /// Each entry passes, in order: key, short title, staff note, category, channels, audience
    /// filter, Bengali subject, English subject, Bengali body, English body and path. Typing the
    /// field as IReadOnlyList offers callers no add or remove through this field. The array order
    /// is the order Find scans, so with distinct keys it changes no lookup result, only the order
    /// in which callers see the entries.
    /// </summary>
    public static readonly IReadOnlyList<CampaignTemplateDto> All = new[]
    {
        new CampaignTemplateDto(TrialEnding, "Trial ending in 2 days",
            "Still on the free trial, two days left. Account message, so it ignores unsubscribes.",
            "service", PushMailSms, new AudienceFilter("accounts", null, null, "trial_ending", 2),
            "ট্রায়াল ২ দিনে শেষ", "Your trial ends in 2 days",
            "{name}, {shop}-এর ট্রায়াল {trialEnd} তারিখে শেষ হবে। তার আগে প্ল্যান নিলে কাজ থামবে না। মাসে ৪৯৯ টাকা থেকে।",
            "Hi {name}, the trial for {shop} ends on {trialEnd}. Pick a plan before then and nothing stops. Plans start at Tk 499 a month.", "/billing"),
        new CampaignTemplateDto(TrialEndedUnpaid, "Trial ended, not paid",
            "Trial is over and nothing was paid. Their data is kept; we offer to load their items.",
            "marketing", PushMailSms, new AudienceFilter("accounts", null, null, "trial_ended_unpaid", 14),
            "আপনার হিসাব সেভ আছে", "Your shop is still saved",
            "{name}, ট্রায়াল শেষ হলেও {shop}-এর কিছু মোছা হয়নি। এই সপ্তাহে প্ল্যান নিলে পণ্যের তালিকা আমরা ফ্রিতে তুলে দেব।",
            "Hi {name}, your trial ended but nothing in {shop} was deleted. Pick a plan this week and we will load your product list for you, free.", "/billing"),
        new CampaignTemplateDto(LapsedWinBack, "Lapsed customer, win back",
            "Paid before, plan ran out and was not renewed in the last 30 days.",
            "marketing", PushMailSms, new AudienceFilter("accounts", null, null, "paid_lapsed", 30),
            "আবার শুরু করুন", "Pick up where you left off",
            "{name}, আপনার {plan} প্ল্যান শেষ হয়ে গেছে, কিন্তু {shop}-এর সব তথ্য আমাদের কাছে আছে। নবায়ন করলেই আগের মতো চালাতে পারবেন।",
            "Hi {name}, your {plan} plan has run out, but everything in {shop} is still here. Renew and carry on exactly where you stopped.", "/billing"),
        new CampaignTemplateDto(Inactive7, "Inactive for 7 days",
            "Has not opened the app for a week. A light check-in.",
            "marketing", CampaignChannels.InApp | CampaignChannels.Push, new AudienceFilter("accounts", null, null, null, null, 7),
            "অ্যাপে আজ কী খবর?", "How is the shop going?",
            "{name}, {daysInactive} দিন অ্যাপ খোলেননি। আজকের বিক্রি বা বাকি লিখে রাখবেন?",
            "Hi {name}, we have not seen you in {daysInactive} days. Want to note down today's sales or dues?", "/dashboard"),
        new CampaignTemplateDto(Inactive14, "Inactive for 14 days",
            "Two weeks quiet. Asks what got in the way and offers help.",
            "marketing", CampaignChannels.InApp | CampaignChannels.Push | CampaignChannels.Sms, new AudienceFilter("accounts", null, null, null, null, 14),
            "কোনো সমস্যা হয়েছে?", "Did something get in the way?",
            "{name}, {daysInactive} দিন ধরে {shop}-এর কোনো হিসাব উঠছে না। কিছু আটকে গেলে জানান, আমরা ফোনে বুঝিয়ে দেব।",
            "Hi {name}, nothing has been entered in {shop} for {daysInactive} days. If something is stuck, tell us and we will walk you through it on a call.", "/dashboard"),
        new CampaignTemplateDto(Inactive30, "Inactive for 30 days",
            "A month without a visit. The last friendly message before we stop writing.",
            "marketing", CampaignChannels.Mail | CampaignChannels.Sms, new AudienceFilter("accounts", null, null, null, null, 30),
            "আপনার দোকানের হিসাব আছে", "Your shop's records are waiting",
            "{name}, প্রায় এক মাস হয়ে গেল। {shop}-এর সব তথ্য ঠিক আগের মতো আছে। আবার শুরু করতে সাহায্য লাগলে আমাদের জানান।",
            "Hi {name}, it has been about a month. Everything in {shop} is exactly as you left it. If you want help getting going again, just tell us.", "/dashboard"),
        new CampaignTemplateDto(NoSaleYet, "Shop set up, no sale yet",
            "Has a shop but never raised a bill. Points to the short how-to videos.",
            "marketing", PushMailSms, new AudienceFilter("accounts", null, null, null, null, null, "no_sale"),
            "প্রথম বিল করে দেখুন", "Make your first bill",
            "{name}, {shop} তৈরি হয়ে গেছে, এখন প্রথম বিলটা করার পালা। ২ মিনিটের ভিডিওতে দেখে নিন কীভাবে।",
            "Hi {name}, {shop} is ready. The next step is the first bill. A 2-minute video shows how.", "/learn"),
        new CampaignTemplateDto(NewFeature, "New feature announcement",
            "A blank draft: replace the bracketed line with what is new. It will not send while a [placeholder] is left.",
            "marketing", CampaignChannels.InApp | CampaignChannels.Mail | CampaignChannels.Push, new AudienceFilter("accounts", null, null, "paying_active"),
            "Bisnesy-তে নতুন", "New in Bisnesy",
            "{name}, Bisnesy-তে নতুন যোগ হয়েছে: [এক লাইনে নতুন সুবিধাটি লিখুন]। অ্যাপ খুলে দেখুন।",
            "Hi {name}, we just added something to Bisnesy: [say what is new in one line]. Open the app to try it.", "/dashboard"),
        new CampaignTemplateDto(RenewalReminder, "Renewal reminder",
            "Paid plan renews within 3 days. Account message, so it ignores unsubscribes.",
            "service", PushMailSms, new AudienceFilter("accounts", null, null, "renewing_soon", 3),
            "প্ল্যানের মেয়াদ শেষ হচ্ছে", "Your plan renews soon",
            "{name}, আপনার {plan} প্ল্যান {trialEnd} তারিখে শেষ হবে। আগে নবায়ন করে নিলে {shop}-এর কাজ থামবে না।",
            "Hi {name}, your {plan} plan runs until {trialEnd}. Renew before then so {shop} keeps working without a break.", "/billing"),
        new CampaignTemplateDto(FinishSignup, "Started sign-up, never finished",
            "Typed a number or e-mail on the sign-up form and left. Nothing was created yet.",
            "marketing", CampaignChannels.Mail | CampaignChannels.Sms | CampaignChannels.Whatsapp, new AudienceFilter("leads"),
            "সাইন-আপ অর্ধেক হয়ে আছে", "Your sign-up is half done",
            "{name}, Bisnesy-তে সাইন-আপ শেষ হয়নি। এক মিনিটে শেষ করুন, ৭ দিন ফ্রি চালিয়ে দেখুন। কোনো কার্ড লাগবে না।",
            "Hi {name}, your Bisnesy sign-up was not finished. It takes a minute, then the first 7 days are free. No card needed.", "/register"),
        new CampaignTemplateDto(NoShopFreeSetup, "Signed up, shop never set up",
            "Has an account but no shop. Offers to set it up for them over a call.",
            "marketing", PushMailSms | CampaignChannels.Whatsapp, new AudienceFilter("accounts", null, null, null, null, null, "no_shop"),
            "দোকান আমরা সাজিয়ে দেব", "We will set up your shop for you",
            "{name}, আপনার Bisnesy অ্যাকাউন্ট আছে, কিন্তু দোকান এখনো সাজানো হয়নি। চাইলে আমরা ফোনে ১০ মিনিটে পণ্য আর বাকির তালিকা তুলে দেব, ফ্রিতে।",
            "Hi {name}, your Bisnesy account is ready but the shop is not set up yet. If you like, we will load your products and dues over a 10-minute call, free.", "/dashboard"),
        new CampaignTemplateDto(TrialFirstWeek, "In trial: first steps",
            "Trial running. Three things that make the app useful on day one.",
            "marketing", CampaignChannels.InApp | CampaignChannels.Push | CampaignChannels.Whatsapp, new AudienceFilter("accounts", null, null, "in_trial"),
            "প্রথম সপ্তাহে ৩টি কাজ", "Three things for your first week",
            "{name}, {shop}-এ আজই করে দেখুন: ১) পণ্য যোগ, ২) একটা বিক্রি, ৩) কারো বাকি লিখে হোয়াটসঅ্যাপে মনে করিয়ে দেওয়া। আটকে গেলে আমাদের জানান।",
            "Hi {name}, try these in {shop} today: 1) add your products, 2) make one sale, 3) note a due and send the reminder on WhatsApp. Stuck? Tell us.", "/learn"),
        new CampaignTemplateDto(TrialEndingOffer, "Trial ending, with an offer",
            "Trial ends within 3 days. Carries a coupon: pick it in the offer box.",
            "marketing", PushMailSms | CampaignChannels.Whatsapp, new AudienceFilter("accounts", null, null, "trial_ending", 3),
            "ট্রায়াল শেষের আগে বিশেষ ছাড়", "A trial-end offer for you",
            "{name}, {shop}-এর ট্রায়াল {trialEnd} তারিখে শেষ। এখন প্ল্যান নিলে কোড {offerCode} দিয়ে বিশেষ ছাড় পাবেন। হিসাব যেমন আছে তেমনই চলবে।",
            "Hi {name}, the trial for {shop} ends on {trialEnd}. Take a plan now with code {offerCode} for a special discount. Everything carries on as it is.", "/billing"),
        new CampaignTemplateDto(TrialEndedOffer, "Trial ended, never paid: offer",
            "Trial over in the last 30 days and nothing paid. A coupon to come back.",
            "marketing", PushMailSms | CampaignChannels.Whatsapp, new AudienceFilter("accounts", null, null, "trial_ended_unpaid", 30),
            "ফিরে আসার বিশেষ অফার", "A special offer to come back",
            "{name}, {shop}-এর সব তথ্য এখনো সেভ আছে। কোড {offerCode} দিয়ে প্ল্যান নিলে বিশেষ ছাড়, আর আগের জায়গা থেকেই আবার শুরু।",
            "Hi {name}, everything in {shop} is still saved. Use code {offerCode} on any plan for a special discount and start again right where you stopped.", "/billing"),
        new CampaignTemplateDto(NeverPaidOld, "Tried long ago, never paid",
            "Trial ended any time and never paid. Tells them what is new since then.",
            "marketing", CampaignChannels.Mail | CampaignChannels.Sms | CampaignChannels.Whatsapp, new AudienceFilter("accounts", null, null, "trial_ended_unpaid"),
            "Bisnesy এখন আরও সহজ", "Bisnesy has changed a lot",
            "{name}, আপনি আগে Bisnesy চালিয়ে দেখেছিলেন। এখন বারকোড স্ক্যান, হোয়াটসঅ্যাপে বিল আর বাকির রিমাইন্ডার, অফলাইনে বিক্রি সব আছে। আবার একবার দেখবেন?",
            "Hi {name}, you tried Bisnesy a while ago. It now scans barcodes, sends bills and due reminders on WhatsApp, and keeps selling offline. Take another look?", "/dashboard"),
        new CampaignTemplateDto(YearlyUpgrade, "Monthly payers: switch to yearly",
            "Paying monthly now. Yearly costs less; say how much in the line.",
            "marketing", CampaignChannels.InApp | CampaignChannels.Push | CampaignChannels.Mail | CampaignChannels.Whatsapp,
            new AudienceFilter("accounts", null, new[] { "Monthly" }, "paying_active"),
            "বছরে নিলে কম খরচ", "Pay yearly, pay less",
            "{name}, {shop}-এর {plan} প্ল্যান মাসে মাসে নিচ্ছেন। একবারে বছরের প্ল্যান নিলে [কত টাকা বা কয় মাস বাঁচে লিখুন]। নবায়নের ঝামেলাও থাকবে না।",
            "Hi {name}, you pay for {plan} month by month. Paying for the year saves [say how much or how many months], and there is nothing to renew each month.", "/billing"),
        new CampaignTemplateDto(PlanUpgrade, "Paying: upgrade to a bigger plan",
            "Paying now. Shows what the next plan adds; fill in the bracket.",
            "marketing", CampaignChannels.InApp | CampaignChannels.Mail | CampaignChannels.Push, new AudienceFilter("accounts", null, null, "paying_active"),
            "আরও বেশি সুবিধা নিন", "Get more out of Bisnesy",
            "{name}, {shop} এখন {plan} প্ল্যানে চলছে। বড় প্ল্যানে পাবেন [কী কী বাড়তি পাবেন লিখুন]। এক ক্লিকে বদলানো যায়, বাকি দিনের টাকা হিসাবে ধরা হবে।",
            "Hi {name}, {shop} is on the {plan} plan. The next plan adds [say what it adds]. Switching takes one tap and the days you already paid for count.", "/billing"),
        new CampaignTemplateDto(DuesFeature, "Paying: collect dues on WhatsApp",
            "Points owners at due reminders by WhatsApp and SMS, the feature that brings money in.",
            "marketing", CampaignChannels.InApp | CampaignChannels.Push | CampaignChannels.Whatsapp, new AudienceFilter("accounts", null, null, "paying_active"),
            "বাকি আদায় এখন এক ক্লিকে", "Collect dues in one tap",
            "{name}, {shop}-এর বাকির তালিকা থেকে এক ক্লিকে হোয়াটসঅ্যাপ বা এসএমএসে মনে করিয়ে দিন, সাথে বিলও যায়। আজই একবার চালিয়ে দেখুন।",
            "Hi {name}, from the dues list in {shop} one tap sends a WhatsApp or SMS reminder with the bill attached. Give it a go today.", "/parties/dues"),
        new CampaignTemplateDto(ReferralAsk, "Happy payers: refer a shop",
            "Paying customers. Asks them to bring a friend's shop through the partner programme.",
            "marketing", CampaignChannels.InApp | CampaignChannels.Push | CampaignChannels.Mail | CampaignChannels.Whatsapp, new AudienceFilter("accounts", null, null, "paying_active"),
            "পরিচিত দোকানকে বলুন, আয় করুন", "Tell a shop you know, earn for it",
            "{name}, Bisnesy ভালো লাগলে পরিচিত কোনো দোকানদারকে বলুন। আপনার কোড দিয়ে তাঁরা নিলে তাঁরা ছাড় পাবেন, আপনি পাবেন কমিশন।",
            "Hi {name}, if Bisnesy works for you, tell a shop owner you know. They get a discount with your code and you earn a commission.", "/affiliate"),
        new CampaignTemplateDto(OldPaidWinBack, "Old paid users: come-back offer",
            "Paid before, plan ran out more than 90 days ago. Carries a coupon.",
            "marketing", CampaignChannels.Mail | CampaignChannels.Sms | CampaignChannels.Whatsapp,
            new AudienceFilter("accounts", null, null, "paid_lapsed_long", 90),
            "আবার ফিরে আসুন, বিশেষ ছাড়ে", "Come back, with a discount",
            "{name}, অনেকদিন {shop} চালানো হয়নি, তবে আগের সব হিসাব সেভ আছে। কোড {offerCode} দিয়ে প্ল্যান নিলে বিশেষ ছাড়। এর মধ্যে অনেক নতুন সুবিধাও এসেছে।",
            "Hi {name}, {shop} has been quiet for a while, but all your old records are saved. Use code {offerCode} for a special discount, and see what is new since you left.", "/billing"),
        new CampaignTemplateDto(CancelledFeedback, "Cancelled: ask why",
            "Cancelled their plan. Asks what went wrong; a coupon is optional.",
            "marketing", CampaignChannels.Mail | CampaignChannels.Whatsapp, new AudienceFilter("accounts", null, null, "cancelled"),
            "কী ভালো লাগেনি, জানাবেন?", "What did not work for you?",
            "{name}, আপনি Bisnesy বন্ধ করেছেন। কী কারণে, এক লাইনে জানালে আমরা ঠিক করার চেষ্টা করব। আপনার তথ্য সেভ আছে, চাইলে যেকোনো দিন আবার চালু করতে পারবেন।",
            "Hi {name}, you cancelled Bisnesy. One line on why would help us fix it. Your records are kept, so you can switch back on any day.", "/billing"),
        new CampaignTemplateDto(CloudSyncRenew, "Desktop/phone: cloud sync ending",
            "Lifetime licence whose cloud backup and sync ends within 15 days.",
            "service", CampaignChannels.Mail | CampaignChannels.Sms | CampaignChannels.Whatsapp,
            new AudienceFilter("accounts", null, null, null, null, null, null, "any", 15),
            "ক্লাউড ব্যাকআপ শেষ হচ্ছে", "Your cloud backup is ending",
            "{name}, আপনার Bisnesy লাইসেন্সের ক্লাউড ব্যাকআপ আর সিঙ্ক শিগগিরই শেষ হবে। নবায়ন করলে ফোন আর কম্পিউটারের হিসাব মিলে থাকবে, তথ্যও নিরাপদ থাকবে।",
            "Hi {name}, the cloud backup and sync on your Bisnesy licence ends soon. Renew to keep your phone and PC in step and your records safe.", "/billing"),
        new CampaignTemplateDto(FestivalOffer, "Festival offer (Eid, Puja, Boishakh)",
            "For everyone not paying now. Name the festival and pick a coupon.",
            "marketing", PushMailSms | CampaignChannels.Whatsapp, new AudienceFilter("accounts", null, null, "trial_ended_unpaid"),
            "[উৎসবের নাম] উপলক্ষে বিশেষ ছাড়", "[Festival name] offer",
            "{name}, [উৎসবের নাম] উপলক্ষে Bisnesy-তে বিশেষ ছাড়। কোড {offerCode} দিয়ে যেকোনো প্ল্যান নিন। অফার সীমিত সময়ের জন্য।",
            "Hi {name}, a [festival name] offer on Bisnesy: use code {offerCode} on any plan. For a limited time only.", "/billing"),
    };

    /// <summary>
    /// A null key returns null without scanning. Otherwise the scan walks All front to back with a
    /// case-sensitive ordinal compare and returns the first entry whose Key is equal, or null if
    /// none is. For example, Find("inactive_14d") returns the Inactive14 entry, while
    /// Find("Inactive_14d") and Find("inactive_14d ") both return null, because case and trailing
    /// spaces count.
    /// </summary>
    public static CampaignTemplateDto Find(string key) =>
        key == null ? null : All.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.Ordinal));
}
