// Runs one stand-in by itself for a manual try:
//   dotnet run --project stubs/BusinessPlatform.Stubs -- smtp [port] [user password] [--ssl]
//   dotnet run --project stubs/BusinessPlatform.Stubs -- sms  [port] [apiKey senderId [balance]]
//   dotnet run --project stubs/BusinessPlatform.Stubs -- push [port]
//   dotnet run --project stubs/BusinessPlatform.Stubs -- courier [port]
//   dotnet run --project stubs/BusinessPlatform.Stubs -- drive [port] [clientId clientSecret]
//   dotnet run --project stubs/BusinessPlatform.Stubs -- expo|meta|ga4|tiktok [port]
// It prints the settings that point the program at it, then each message it receives, until Ctrl+C.
namespace BusinessPlatform.Stubs;

internal static class StubMain
{
    private static int Main(string[] args)
    {
        bool ssl = args.Contains("--ssl");
        args = args.Where(a => a != "--ssl").ToArray();
        string? Arg(int i) => args.Length > i ? args[i] : null;
        int port = int.TryParse(Arg(1), out int p) ? p : 0;
        IDisposable stub;
        switch (Arg(0))
        {
            case "smtp":
                var smtp = new SmtpStub(Arg(2), Arg(3), ssl, port).Start();
                smtp.Messages.OnAdded = m => Console.WriteLine(
                    $"MAIL from {m.MailFrom} to {string.Join(", ", m.Recipients)} (user {m.User ?? "-"}): {m.Subject}\n{m.TextBody}\n");
                Print(smtp.Settings);
                Console.WriteLine($"CA: SSL_CERT_FILE={Environment.GetEnvironmentVariable("SSL_CERT_FILE")} (the program needs the same)");
                stub = smtp;
                break;
            case "sms":
                var sms = new SmsGatewayStub(Arg(2) ?? "stub-api-key", Arg(3) ?? "8809600000000",
                    decimal.TryParse(Arg(4), out decimal b) ? b : 100m, port).Start();
                sms.Messages.OnAdded = m => Console.WriteLine(
                    $"SMS #{m.MessageId} from {m.SenderId} to {m.To} ({m.Segments} segment(s), balance now {sms.Balance}): {m.Message}");
                Print(sms.Settings);
                stub = sms;
                break;
            case "push":
                var push = new WebPushStub(port).Start();
                push.Messages.OnAdded = m => Console.WriteLine($"PUSH to {m.Endpoint} (TTL {m.Ttl}, topic {m.Topic ?? "-"}): {m.Payload}");
                PushStubSubscription s = push.CreateSubscription();
                Console.WriteLine($"POST /api/inbox/push/subscribe with {{\"endpoint\":\"{s.Endpoint}\",\"p256dh\":\"{s.P256dh}\",\"auth\":\"{s.Auth}\"}}");
                Console.WriteLine($"CA: SSL_CERT_FILE={Environment.GetEnvironmentVariable("SSL_CERT_FILE")} (the program needs the same)");
                stub = push;
                break;
            case "courier":
                var courier = new CourierStub(port).Start();
                courier.Parcels.OnAdded = c => Console.WriteLine(
                    $"PARCEL {c.Courier} {c.ConsignmentId} ({c.Invoice}) to {c.Name} {c.Phone}, COD {c.Cod}: POST {courier.BaseUrl}/parcels/{c.ConsignmentId}/delivered|returned");
                Print(courier.Settings);
                Console.WriteLine($"Keys: Steadfast {courier.SteadfastApiKey} {courier.SteadfastSecretKey}; Pathao {courier.PathaoClientId} {courier.PathaoClientSecret} " +
                    $"{courier.PathaoUsername} {courier.PathaoPassword} store {courier.PathaoStoreId}; RedX {courier.RedxAccessToken} store {courier.RedxPickupStoreId}");
                stub = courier;
                break;
            case "drive":
                var drive = new GoogleDriveStub(Arg(2) ?? "stub-client-id", Arg(3) ?? "stub-client-secret", port: port).Start();
                drive.Uploads.OnAdded = f => Console.WriteLine($"DRIVE upload {f.Name} ({f.Content!.Length} bytes, md5 {f.Md5}) as {f.Id}");
                drive.Revoked.OnAdded = t => Console.WriteLine($"DRIVE revoked {t}");
                Print(drive.Settings);
                stub = drive;
                break;
            case "expo":
                var expo = new ExpoPushStub(port).Start();
                expo.Messages.OnAdded = m => Console.WriteLine($"EXPO to {m.To} ({m.ChannelId}, {m.Priority ?? "-"}): {m.Title} / {m.Body} {m.Data}");
                Print(expo.Settings);
                stub = expo;
                break;
            case "meta":
                var meta = new MetaGraphStub(port: port).Start();
                meta.Events.OnAdded = e => Console.WriteLine($"META pixel {e.PixelId} {e.EventName} ({e.EventId}): {e.Json}");
                Print(meta.Settings);
                Console.WriteLine($"Spend for the insights: POST {meta.BaseUrl}/stub/spend with {{\"adAccountId\":\"123\",\"campaignId\":\"1\"," +
                    $"\"campaignName\":\"summer_sale\",\"date\":\"{DateTime.UtcNow:yyyy-MM-dd}\",\"spend\":12.5,\"clicks\":3,\"impressions\":90}}");
                stub = meta;
                break;
            case "ga4":
                var ga4 = new Ga4MeasurementStub(port: port).Start();
                ga4.Events.OnAdded = e => Console.WriteLine($"GA4 {e.Name} for {e.ClientId} (user {e.UserId ?? "-"}): {e.Params}");
                Print(ga4.Settings);
                stub = ga4;
                break;
            case "tiktok":
                var tiktok = new TikTokEventsStub(port: port).Start();
                tiktok.Events.OnAdded = e => Console.WriteLine($"TIKTOK pixel {e.PixelCode} {e.Event} ({e.EventId}): {e.Json}");
                Print(tiktok.Settings);
                stub = tiktok;
                break;
            default:
                Console.WriteLine("usage: smtp [port] [user password] [--ssl] | sms [port] [apiKey senderId [balance]] | push [port] | courier [port]"
                    + " | drive [port] [clientId clientSecret] | expo|meta|ga4|tiktok [port]");
                return 2;
        }

        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        stub.Dispose();
        return 0;
    }

    private static void Print(IReadOnlyDictionary<string, string?> settings)
    {
        foreach (var (key, value) in settings)
            Console.WriteLine($"{key.Replace(":", "__")}={value}");
    }
}
