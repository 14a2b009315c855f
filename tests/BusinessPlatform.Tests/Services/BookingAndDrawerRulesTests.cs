/*
 * Table-driven checks of two refusal rules. BookingTransitions.Refusal governs moving a booking
 * between statuses, and DrawerRefusal governs whether a user may use a financial account given the
 * cash drawers they hold. Both return null to allow, so each case compares that null check to the
 * expected flag.
 */
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Services;
using AccessInfo = BusinessPlatform.Application.Branches.BranchAccess;
using DrawerRules = BusinessPlatform.Infrastructure.Services.BranchAccess;
using Xunit;

namespace BusinessPlatform.Tests.Services;

/// <summary>Booking status moves and cash-drawer reach, the two gates staff hit before money moves.</summary>
public class BookingAndDrawerRulesTests
{
    /// <summary>
    /// Reserved to Confirmed is allowed but not back. A cancelled booking may only return to
    /// Reserved. No move into or out of CheckedOut is allowed here, even from CheckedIn.
    /// </summary>
    [Theory]
    [InlineData(BookingStatus.Reserved, BookingStatus.Confirmed, true)]
    [InlineData(BookingStatus.Confirmed, BookingStatus.Reserved, false)]
    [InlineData(BookingStatus.Cancelled, BookingStatus.Reserved, true)]
    [InlineData(BookingStatus.Cancelled, BookingStatus.Confirmed, false)]
    [InlineData(BookingStatus.CheckedIn, BookingStatus.CheckedOut, false)]
    [InlineData(BookingStatus.CheckedOut, BookingStatus.CheckedOut, false)]
    [InlineData(BookingStatus.CheckedOut, BookingStatus.Cancelled, false)]
    public void Booking_moves_only_forward_and_checkout_is_its_own_step(BookingStatus from, BookingStatus to, bool allowed)
        => Assert.Equal(allowed, BookingTransitions.Refusal(from, to) is null);

    /// <summary>
    /// Own is the user's drawer, Others is another user's drawer, and Shared is a drawer listed for
    /// no one.
    /// </summary>
    private static readonly Guid Own = Guid.NewGuid(), Others = Guid.NewGuid(), Shared = Guid.NewGuid();

    [Theory]
    [InlineData(true, false, "others", FinancialAccountType.Cash, true)]   // the owner reaches every drawer
    [InlineData(false, true, "own", FinancialAccountType.Cash, true)]
    [InlineData(false, true, "others", FinancialAccountType.Bank, false)]  // someone else's drawer, any type
    [InlineData(false, true, "shared", FinancialAccountType.Cash, false)]  // a user with a drawer keeps to it
    [InlineData(false, true, "shared", FinancialAccountType.Bank, true)]
    [InlineData(false, false, "shared", FinancialAccountType.Cash, true)]  // no drawer of one's own: not locked
    public void A_cash_drawer_belongs_to_its_user(bool isOwner, bool hasOwn, string target, FinancialAccountType type, bool allowed)
    {
        // The drawers record holds the user's own drawer id (null when they have none), whether
        // they are the owner, and the list of other users' drawers.
        var access = new AccessInfo(null, null, Drawers: new CashDrawers(hasOwn ? Own : null, isOwner, [Others]));
        var account = target switch { "own" => Own, "others" => Others, _ => Shared };
        Assert.Equal(allowed, DrawerRules.DrawerRefusal(access, account, type) is null);
    }
}
