/*
 * Lists, creates and deletes custom reminders through the EF Core context. The two list methods
 * project rows straight into ReminderDto, fetching each party's name with a per-row subquery.
 * CreateAsync validates the input, confirms any given party exists, saves the new entity and
 * returns a DTO built from local values. DeleteAsync issues a single set-based delete.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Notifications;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed class ReminderService : IReminderService
{
    /// <summary>
    /// Caps the rows ListAsync returns and is also the title length limit in CreateAsync, so
    /// changing it changes both.
    /// </summary>
    private const int MaxRows = 200;
    private readonly AppDbContext _db;

    public ReminderService(AppDbContext db) => _db = db;

    // Open first (oldest date first), then the rest, newest date first.
    public async Task<IReadOnlyList<ReminderDto>> ListAsync(CancellationToken ct) =>
        await _db.CustomReminders.AsNoTracking()
            .OrderBy(r => r.Status)                       // Pending(0) sorts first
            .ThenBy(r => r.Status == ReminderStatus.Pending ? r.RemindOn : DateOnly.MinValue)
            .ThenByDescending(r => r.Status == ReminderStatus.Pending ? DateOnly.MinValue : r.RemindOn)
            .Take(MaxRows)
            .Select(r => new ReminderDto(
                r.Id, r.Title, r.Note, r.PartyId,
                // No Party navigation here — the name is read from PartiesForDocuments.
                r.PartyId == null ? null : _db.PartiesForDocuments.Where(p => p.Id == r.PartyId).Select(p => p.Name).FirstOrDefault(),
                r.RemindOn,
                r.Status == ReminderStatus.Sent,
                r.SentAtUtc,
                r.SalesInvoiceLineId != null))
            .ToListAsync(ct);

    // For one customer/account's page — their open reminders, soonest first.
    public async Task<IReadOnlyList<ReminderDto>> ListForPartyAsync(Guid partyId, CancellationToken ct) =>
        await _db.CustomReminders.AsNoTracking()
            .Where(r => r.PartyId == partyId && r.Status == ReminderStatus.Pending)
            .OrderBy(r => r.RemindOn)
            .Take(50)
            .Select(r => new ReminderDto(
                r.Id, r.Title, r.Note, r.PartyId,
                _db.PartiesForDocuments.Where(p => p.Id == r.PartyId).Select(p => p.Name).FirstOrDefault(),
                r.RemindOn, false, null, r.SalesInvoiceLineId != null))     // no Party join — see ListAsync
            .ToListAsync(ct);

    public async Task<Result<ReminderDto>> CreateAsync(CreateReminder input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Title))
            return Error.Validation("A reminder title is required.");
        // The title is trimmed before the check, so 200 characters pass and 201 fail, and padding
        // spaces never count.
        if (input.Title.Trim().Length > MaxRows)
            return Error.Validation("Keep the title under 200 characters.");
        // The note is measured before trimming, so 1001 characters with surrounding spaces are
        // rejected even though the stored value would be shorter.
        if (input.Note is { Length: > 1000 })
            return Error.Validation("Keep the note under 1000 characters.");
        // The default DateOnly value is treated as no date supplied.
        if (input.RemindOn == default)
            return Error.Validation("A reminder date is required.");

        string? partyName = null;
        // The name is read from Parties here, while the list methods read it from
        // PartiesForDocuments; an unknown id stops the create before anything is saved.
        if (input.PartyId is { } pid)
        {
            partyName = await _db.Parties.AsNoTracking()
                .Where(p => p.Id == pid).Select(p => p.Name).FirstOrDefaultAsync(ct);
            if (partyName is null) return Error.Validation("Party not found.");
        }

        var r = new CustomReminder
        {
            Title = input.Title.Trim(),
            Note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim(),
            PartyId = input.PartyId,
            RemindOn = input.RemindOn,
        };
        _db.CustomReminders.Add(r);
        await _db.SaveChangesAsync(ct);
        // The sent flag, sent time and invoice-line flag are fixed as false, null and false
        // because none of them is set on creation.
        return Result.Success(new ReminderDto(r.Id, r.Title, r.Note, r.PartyId, partyName, r.RemindOn, false, null, false));
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct)
    {
        // This runs directly in the database without loading or tracking the entity, and an id
        // that matches no row still returns success.
        await _db.CustomReminders.Where(r => r.Id == id).ExecuteDeleteAsync(ct);
        return Result.Success();
    }
}
