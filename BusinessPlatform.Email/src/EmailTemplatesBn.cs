/*
 * Gives the Bengali subject line and HTML body for a template as one pair, or null when there is
 * no Bengali text for it. A null tells the caller to use the English text in EmailTemplates
 * instead. Both strings keep their {{key}} tokens as written here, so any value supplied for the
 * English version fills the Bengali one in the same way. The bodies are inline-styled HTML
 * fragments rather than whole documents.
 */
namespace BusinessPlatform.Email;

/// <summary>
/// Bengali subject and body for the templates that have them, with the same {{key}} tokens as
/// the English text in <see cref="EmailTemplates"/>. A template not listed here gives null, and
/// that message goes out in English.
/// </summary>
internal static class EmailTemplatesBn
{
    /// <summary>
    /// The discard arm returns null, so an enum member added later gets English until it has a case
    /// here. Only four templates have Bengali text: VerifyEmail, OneTimeCode, PasswordReset and
    /// Campaign. Their tokens are verify_url and expiry_hours; code, purpose_text and
    /// expiry_minutes; reset_url and expiry_minutes; and subject and note_html. Renaming a token in
    /// the English text means renaming it here as well. Campaign puts {{note_html}} straight after
    /// the greeting with no wrapping element, so whatever replaces it must already be markup. The
    /// """ raw literals keep the inner quotes unescaped and drop the indent set by the closing
    /// delimiter.
    /// </summary>
    public static (string Subject, string ContentHtml)? Get(EmailTemplate template) => template switch
    {
        EmailTemplate.VerifyEmail => (
            "{{product_name}}-এর জন্য আপনার ইমেইল যাচাই করুন",
            """
            <h1 style="margin:0 0 12px;font-size:22px;color:#16241D;">আপনার ইমেইল নিশ্চিত করুন</h1>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">হ্যালো {{name}},</p>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">{{product_name}}-এ স্বাগতম! অ্যাকাউন্ট চালু করে ফ্রি ট্রায়াল শুরু করতে আপনার ইমেইল ঠিকানা নিশ্চিত করুন।</p>
            <table role="presentation" cellpadding="0" cellspacing="0" style="margin:24px 0;"><tr><td style="border-radius:10px;background:#0E5A43;"><a href="{{verify_url}}" style="display:inline-block;padding:13px 26px;color:#FFFFFF;font-weight:700;font-size:15px;text-decoration:none;border-radius:10px;">ইমেইল যাচাই করুন</a></td></tr></table>
            <p style="margin:0 0 8px;font-size:13px;line-height:21px;color:#5E6B62;">লিংকটি {{expiry_hours}} ঘণ্টা পর্যন্ত কাজ করবে। বোতাম কাজ না করলে এই ঠিকানাটি কপি করে ব্রাউজারে বসান:<br><a href="{{verify_url}}" style="color:#0E5A43;word-break:break-all;">{{verify_url}}</a></p>
            <p style="margin:16px 0 0;font-size:13px;color:#5E6B62;">আপনি এই অ্যাকাউন্ট না খুলে থাকলে ইমেইলটি উপেক্ষা করুন।</p>
            """
        ),
        EmailTemplate.OneTimeCode => (
            "{{code}} — আপনার {{product_name}} যাচাই কোড",
            """
            <h1 style="margin:0 0 12px;font-size:22px;color:#16241D;">আপনার যাচাই কোড</h1>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">হ্যালো {{name}}, {{purpose_text}} এই কোডটি দিন।</p>
            <table role="presentation" cellpadding="0" cellspacing="0" style="margin:24px 0;"><tr><td style="border-radius:12px;background:#F3F6F4;border:1px solid #E6E0D2;padding:18px 28px;">
              <span style="font-family:'SFMono-Regular',Consolas,'Liberation Mono',Menlo,monospace;font-size:32px;font-weight:700;letter-spacing:10px;color:#0E5A43;">{{code}}</span>
            </td></tr></table>
            <p style="margin:0 0 8px;font-size:13px;line-height:21px;color:#5E6B62;">কোডটি {{expiry_minutes}} মিনিট পর্যন্ত কাজ করবে এবং একবারই ব্যবহার করা যাবে।</p>
            <p style="margin:16px 0 0;font-size:13px;color:#5E6B62;">আপনি এটি না চেয়ে থাকলে ইমেইলটি উপেক্ষা করুন — আপনার অ্যাকাউন্টে কিছুই বদলায়নি। কোডটি কাউকে দেবেন না, {{product_name}}-এর লোক পরিচয় দিলেও না।</p>
            """
        ),
        EmailTemplate.PasswordReset => (
            "আপনার {{product_name}} পাসওয়ার্ড রিসেট করুন",
            """
            <h1 style="margin:0 0 12px;font-size:22px;color:#16241D;">পাসওয়ার্ড রিসেট করুন</h1>
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">হ্যালো {{name}}, আপনার পাসওয়ার্ড রিসেটের একটি অনুরোধ পেয়েছি। নতুন পাসওয়ার্ড বেছে নিতে নিচে চাপুন।</p>
            <table role="presentation" cellpadding="0" cellspacing="0" style="margin:24px 0;"><tr><td style="border-radius:10px;background:#0E5A43;"><a href="{{reset_url}}" style="display:inline-block;padding:13px 26px;color:#FFFFFF;font-weight:700;font-size:15px;text-decoration:none;border-radius:10px;">পাসওয়ার্ড রিসেট করুন</a></td></tr></table>
            <p style="margin:0 0 8px;font-size:13px;line-height:21px;color:#5E6B62;">লিংকটি {{expiry_minutes}} মিনিট পর্যন্ত কাজ করবে এবং একবারই ব্যবহার করা যাবে। বোতাম কাজ না করলে এই ঠিকানাটি কপি করে ব্রাউজারে বসান:<br><a href="{{reset_url}}" style="color:#0E5A43;word-break:break-all;">{{reset_url}}</a></p>
            <p style="margin:16px 0 0;font-size:13px;color:#5E6B62;">আপনি এটি না চেয়ে থাকলে ইমেইলটি উপেক্ষা করুন — আপনার পাসওয়ার্ড বদলাবে না।</p>
            """
        ),
        EmailTemplate.Campaign => (
            "{{subject}}",
            """
            <p style="margin:0 0 8px;font-size:15px;line-height:23px;color:#5E6B62;">হ্যালো {{name}},</p>
            {{note_html}}
            """
        ),
        _ => null,
    };
}
