/*
 * Overwrites the stored JSON value of the AppConfigs row whose key is Subscription with a complete
 * new settings document. The document holds cashback settings per type, subscription and premium
 * fees and durations, feature flags, and two lists of message templates. The migration changes
 * data only, not the schema. Rolling it back leaves the new value in place.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261120191101_AgentOfferCashback")]
public partial class AgentOfferCashback : Migration
{
    /// <summary>
    /// Runs one raw SQL statement, so the JSON goes to the database exactly as written here.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The whole Value is replaced, not merged, so any keys missing from this literal are
        // dropped. If no row has the key Subscription, nothing is updated or inserted. In the
        // verbatim C# string, doubled double quotes become single ones, and doubled single quotes
        // inside the templates escape an apostrophe within the SQL literal.
        migrationBuilder.Sql(@"UPDATE ""AppConfigs"" SET ""Value"" = '{""Cashback"":{""Enabled"":true,""Types"":{""Direkt"":{""EarnPct"":1.0,""MinAmount"":100.0,""RedeemPct"":10.0},""Sigorta"":{""EarnPct"":3.0,""MinAmount"":100.0,""RedeemPct"":10.0}}},""ElenenSure"":10,""MessageTemplates"":[""🎉 {title} ilanınıza yaptığınız <b>{amount} TL</b> ödeme için <b>{earned} TL</b> bonus kazandınız! Yeni bakiye: <b>{balance} TL</b>. Mevcut kurallara göre kullanabilirsiniz."",""🔔 {title} ilanı için yaptığınız <b>{amount} TL</b> ödemenize bağlı <b>{earned} TL</b> cashback eklendi. Toplam bakiye: <b>{balance} TL</b>.""],""MessagingEnabled"":true,""NormalSubscriptionPrice"":500,""NormalVisibilityMultiplier"":1,""PremiumDays"":30,""PremiumEarnMultiplier"":1,""PremiumFee"":300,""PremiumOutlineProbability"":0.1,""PremiumReceiveMultiplier"":1,""ReceiveMessageTemplates"":[""💰 Değerli müşterimiz; <b>{title}</b> portföyüne ait ödemeniz alındı. Toplamda <b>{count}</b> ödemeniz alınmış durumdadır. Anlaşma gereği bu ödemelerin <b>%15''i</b> tek kiralık portföy bedeli mahsuplaşmakta, bir sonraki yenilemede düşülecektir. ​Detay için bize keyifli zaman geçirin kalın."",""🗝️ Tebrikler…​ Bugün ofisimizden pek hızlı, bir çırpıda yaptığınız bir iş sayesinde 1 TL''lik ödemeniz alındı! <b>{title}</b> detayındaki adliyeniz toplam <b>{count}</b> kez ödeme yapmış durumda! Anlaşmamız gereği, bu kazancın <b>%15''i</b> bir sonraki yenilemenizde kasadan kesilecektir. Slm."",""🤝 Selamlar; <b>{title}</b> portföyünüzü bir Elmenix müşterimiz adına ödeme yaptınız. Hayırlı olsun. Toplamda <b>{count}</b> ödeme almış oldunuz. Üzerinden 15 gün geçtiğinde, toplam ödemenin <b>%15''i</b> üzerinden KDV düştükten sonra otomatik olarak mahsup sürecine dahil olacaktır.  📌 Elmenix Ofis Teşekkürler."",""📈 Cepleri de bereketli sizinkilerin; <b>{title}</b> ofisinizden Elmenix müşterimiz 1 TL''lik ödemesini yaptı. Elmenix''ye geçtiğinizden beri, buradan toplam <b>{count}</b> kez ödeme aktarımı buldunuz. Ancak unutmayın, yaptığımız anlaşma gereği bu ödemelerin <b>%15''i</b> bir sonraki yenilemenizdeki bedelden düşürülecektir. Tebrikler ve bol kazançlar.""],""ShareEnabled"":false,""SubscriptionDays"":30,""SubscriptionFee"":500}' WHERE ""Key"" = 'Subscription';");
    }

/// <summary>
/// Reverting this migration does nothing, so the earlier JSON value is not restored.
/// </summary>
protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
