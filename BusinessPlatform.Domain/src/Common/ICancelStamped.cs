/*
 * Contract for documents that record who cancelled them and when; Status is read-only here.
 */
using BusinessPlatform.Domain.Enums;
namespace BusinessPlatform.Domain.Common;
public interface ICancelStamped
{
    DocumentStatus Status { get; }
    Guid? CancelledByUserId { get; set; }
    DateTimeOffset? CancelledAtUtc { get; set; }
}
