namespace BusinessPlatform.Domain.Messaging;

// Which pipeline produced the SMS - the /logs SMS tab filters / badges on it.
// Values surface by name (the API serializes as string).
public enum SmsLogSource
{
    Other = 0,
    Customer = 1,       // business-originated reminders / notifications + orders
    Device = 2,         // device-command management sends (support-approved)
    Platform = 3,       // platform broadcasts + renewal reminders
    /// <summary>
    /// Values serialize by name, so renaming Otp or Test changes API output and the filters on the
    /// logs tab.
    /// </summary>
    Otp = 4,
    Test = 5,
    Relay = 6           // a device relaying its owner's alerts through the account (api/sms/relay)
}
