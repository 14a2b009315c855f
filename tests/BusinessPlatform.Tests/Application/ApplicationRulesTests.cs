/*
 * Calls pure pricing and rule helpers directly with fixed inputs and checks them against
 * hand-worked figures: EMI schedules, sales commission, gold line pricing, hardware advances,
 * agent fees and manual payment method validation.
 */
using BusinessPlatform.Application.Agent;
using BusinessPlatform.Application.Hardware;
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Application.Jewellery;
using BusinessPlatform.Application.ManualPay;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Hardware;

namespace BusinessPlatform.Tests.Application;

public class ApplicationRulesTests
{
    [Fact]
    public void Emi_schedule_spends_collections_oldest_first_and_dates_what_is_left()
    {
        // 1000 over 3 months: 333.33, 333.33, 333.34; 500 collected so far.
        var emi = EmiSchedule.Build(3, 0m, 0m, 0m, 1000m, 500m,
            firstDue: new DateOnly(2025, 1, 10), today: new DateOnly(2025, 2, 20));

        // The last instalment takes the rounding remainder, so the three add up to exactly 1,000.
        Assert.Equal([333.33m, 333.33m, 333.34m], emi.Schedule.Select(i => i.Amount));
        // The 500 covers the first 333.33 and 166.67 of the second; with today past 10 February,
        // the 166.66 left on the second is overdue.
        Assert.Equal([EmiInstalmentStatus.Paid, EmiInstalmentStatus.Overdue, EmiInstalmentStatus.Upcoming],
            emi.Schedule.Select(i => i.Status));
        Assert.Equal((166.66m, 1), (emi.OverdueAmount, emi.OverdueCount));
        Assert.Equal((new DateOnly(2025, 3, 10), 333.34m), (emi.NextDueDate!.Value, emi.NextDueAmount));

        // Before the second due date the same part-payment is not overdue yet.
        var early = EmiSchedule.Build(3, 0m, 0m, 0m, 1000m, 500m,
            new DateOnly(2025, 1, 10), new DateOnly(2025, 2, 1));
        Assert.Equal(EmiInstalmentStatus.PartPaid, early.Schedule[1].Status);
        Assert.Equal((new DateOnly(2025, 2, 10), 166.66m), (early.NextDueDate!.Value, early.NextDueAmount));
    }

    [Theory]
    [InlineData(SalesCommissionMode.OnSales, 1000, 500, 10)]
    [InlineData(SalesCommissionMode.OnAchievement, 1000, 999, 0)]
    [InlineData(SalesCommissionMode.OnAchievement, 1000, 1000, 20)]
    [InlineData(SalesCommissionMode.None, 0, 500, 0)]
    public void Sales_commission_pays_per_mode(SalesCommissionMode mode, int target, int achieved, int expected)
        => Assert.Equal(expected, SalesCommission.Earned(mode, 2m, target, achieved));

    [Theory]
    [InlineData(MakingType.Percent, 10, 10000)]
    [InlineData(MakingType.PerVori, 2000, 2000)]
    [InlineData(MakingType.PerGram, 200, 2332.80)]
    [InlineData(MakingType.Fixed, 500, 500)]
    public void Gold_line_prices_making_by_type(MakingType type, decimal makingValue, decimal making)
    {
        // 96 roti is one vori.
        var price = GoldMath.Price(96m, 100000m, type, makingValue, extra: -5m);

        Assert.Equal(100000m, price.GoldValue);
        Assert.Equal(making, price.MakingAmount);
        Assert.Equal(100000m + making, price.LinePrice);
    }

    [Theory]
    [InlineData(HardwarePaymentOption.FullAdvance, 100, 0, 2060)]
    [InlineData(HardwarePaymentOption.PartialAdvance, 100, 0, 200)]
    [InlineData(HardwarePaymentOption.PartialAdvance, 0, 150, 150)]
    [InlineData(HardwarePaymentOption.PartialAdvance, 0, 0, 60)]
    [InlineData(HardwarePaymentOption.CashOnDelivery, 100, 0, 0)]
    public void Hardware_advance_follows_the_payment_option(
        HardwarePaymentOption option, decimal unitAdvance, decimal defaultAdvance, decimal advance)
    {
        // Two lines' worth of 1,000 comes to 2,060 in every case, so 60 is added on top. When
        // neither the unit nor the defaults set an advance, PartialAdvance falls back to that same
        // 60.
        var settings = new HardwareSettingsDto(60m, 120m, true, true, true, defaultAdvance, null);
        var totals = HardwarePricing.Compute([new HardwarePriceLine(1000m, 2, unitAdvance)], true, option, settings);

        Assert.Equal(2060m, totals.Total);
        // FullAdvance asks for the whole 2,060; PartialAdvance uses the per-unit advance times
        // quantity (100 × 2 = 200) ahead of the default 150; CashOnDelivery asks for nothing up
        // front. The balance on delivery is the rest.
        Assert.Equal((advance, 2060m - advance), (totals.AdvanceDue, totals.BalanceOnDelivery));
    }

    [Fact]
    public void Agent_fee_takes_the_float_rule_before_the_tenant_wide_one()
    {
        var floatId = Guid.NewGuid();
        // The tenant-wide rule has no float id; the second rule applies to one float only.
        AgentCommissionRule[] rules =
        [
            new(AgentTxnKind.CashOut, CommissionMode.PerThousand, 5m),
            new(AgentTxnKind.CashOut, CommissionMode.Percent, 1.5m, floatId),
        ];

        // With no float, 5 per thousand on 2,500 is 12.50. For the float, 1.5% of 333 is 4.995,
        // which rounds to 5.00. CashIn has no rule and costs 0.
        Assert.Equal(12.50m, AgentCommission.Fee(rules, AgentTxnKind.CashOut, null, 2500m));
        Assert.Equal(5.00m, AgentCommission.Fee(rules, AgentTxnKind.CashOut, floatId, 333m));
        Assert.Equal(0m, AgentCommission.Fee(rules, AgentTxnKind.CashIn, floatId, 333m));
    }

    /// <summary>
    /// Builds an otherwise valid method; the Mfs kind gets the "personal" account type, and any
    /// other kind gets "current".
    /// </summary>
    private static ManualPayMethod Wallet(string id, string number, string provider = "bkash",
        ManualPayKind kind = ManualPayKind.Mfs, string? qr = null)
        => new(id, kind, provider, "bKash", null, kind == ManualPayKind.Mfs ? "personal" : "current", number, QrImageUrl: qr);

    [Fact]
    public void Manual_pay_methods_are_cleaned_when_valid()
    {
        var result = ManualPayRules.Validate([Wallet(" Main ", "017-1234-5678", provider: "BKash")]);

        Assert.True(result.IsSuccess);
        var m = Assert.Single(result.Value);
        // The id is trimmed and lowercased, the provider lowercased and the number stripped of
        // dashes.
        Assert.Equal(("main", "bkash", "01712345678"), (m.Id, m.Provider, m.AccountNumber));
    }

    /// <summary>
    /// Each set differs from a valid one in a single way: two ids that differ only by case, a
    /// ten-digit number, the paypal provider, a QR link starting with //, and a banglaqr method of
    /// Bank kind.
    /// </summary>
    public static TheoryData<ManualPayMethod[]> BadMethods => new()
    {
        { [Wallet("a", "01712345678"), Wallet("A", "01812345678")] },
        { [Wallet("a", "1712345678")] },
        { [Wallet("a", "01712345678", provider: "paypal")] },
        { [Wallet("a", "01712345678", provider: "banglaqr", qr: "//evil.example/qr.png")] },
        { [Wallet("a", "01712345678", provider: "banglaqr", kind: ManualPayKind.Bank, qr: "/media/qr.png")] },
    };

    [Theory]
    [MemberData(nameof(BadMethods))]
    public void Manual_pay_methods_are_refused_on_the_first_bad_entry(ManualPayMethod[] methods)
        => Assert.True(ManualPayRules.Validate(methods).IsFailure);
}
