/*
 * Holds a single branch id that stays null until a caller sets it.
 */
namespace BusinessPlatform.Infrastructure.Persistence;

public sealed class BranchPostingState
{
    public Guid? BranchId { get; set; }
}
