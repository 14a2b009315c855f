namespace BusinessPlatform.Domain.Messaging;

// Which pipeline produced the email - the /logs Email tab filters / badges on it.
// Values surface by name (the API serializes as string).
public enum EmailLogSource
{
    /// <summary>
    /// Values surface by name, so renaming a member changes API output and any filter that matches
    /// that name.
    /// </summary>
    Other = 0,
    Account = 1,       // verification / password reset / staff invite
    Business = 2,      // support replies + device-command code mail to business users
    Marketing = 3      // marketing campaigns + CRM follow-ups
}
