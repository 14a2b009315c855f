/*
 * Lists pack states; Cancelled takes 9, leaving a gap after Expired (2).
 */
namespace BusinessPlatform.Domain.Packs;

public enum PackStatus { Active = 0, Used = 1, Expired = 2, Cancelled = 9 }
