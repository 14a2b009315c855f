using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Jobs;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>The two job rules the finance modules share.</summary>
internal static class JobRules
{
    /// <summary>Job files are on only when the setting says `true`. The match ignores case,
    /// and a missing setting counts as off.</summary>
    public static async Task<bool> IsOnAsync(AppDbContext db, CancellationToken ct)
    {
        var v = await db.BusinessSettings.AsNoTracking().Where(s => s.Key == "feature.jobs")
            .Select(s => s.Value).FirstOrDefaultAsync(ct);
        // A null value from a missing row compares unequal to "true", so the result is false.
        return string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The "advance" tag on a receipt. It tags a payment and is not a trigger: no job
    /// record is opened or advanced. The named job must exist, belong to the same client and
    /// not be cancelled.</summary>
    public static async Task<Error?> CheckAdvanceTagAsync(
        AppDbContext db, Guid? jobId, Guid? partyId, PaymentDirection direction, CancellationToken ct)
    {
        if (jobId is not { } id) return null;                 // no tag — nothing to check
        if (direction is not PaymentDirection.In)
            return Error.Validation("Only a receipt from the client can be tagged as a job's advance.");
        // The switch is checked after the direction test, so a payment sent out reports the
        // direction error even when job files are off.
        if (!await IsOnAsync(db, ct)) return Error.Forbidden(
            "Job files are switched off for this business. Turn them on in Settings.");
        // Only the client, status and number are read, and untracked, since this check changes
        // nothing on the job.
        var job = await db.ServiceJobs.AsNoTracking().Where(j => j.Id == id)
            .Select(j => new { j.PartyId, j.Status, j.Number }).FirstOrDefaultAsync(ct);
        if (job is null) return Error.NotFound("The job this receipt names was not found.");
        // A null partyId never equals a job's client, so a receipt with no client is refused here
        // rather than matched to any job.
        if (partyId != job.PartyId)
            return Error.Validation($"Job {job.Number} belongs to another client.");
        if (job.Status == JobStatus.Cancelled)
            return Error.Conflict($"Job {job.Number} is cancelled.");
        return null;
    }
}
