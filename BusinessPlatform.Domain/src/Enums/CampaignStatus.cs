/*
 * Campaign lifecycle states; Cancelled is set apart at 9.
 */
namespace BusinessPlatform.Domain.Enums;
public enum CampaignStatus { Draft = 0, Scheduled = 1, Running = 2, Completed = 3, Cancelled = 9 }
