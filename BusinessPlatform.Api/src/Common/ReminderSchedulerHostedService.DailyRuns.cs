using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Services;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
namespace BusinessPlatform.Api.Common
{
    /// <summary>
    /// Fires general business alerts on a schedule: a per-business count of today's live
    /// appointments, and the day-end summaries (a bell notice per business, plus an SMS digest
    /// for businesses that receive one).
    /// </summary>
    public sealed partial class ReminderSchedulerHostedService : BackgroundService
    {
        /// <summary>
        /// "Today's services" - one alert per business for appointments scheduled today that are
        /// still in a live status (Scheduled / Confirmed).
        /// </summary>
        private static async Task FireTodaysServicesAsync(DateOnly today, AppDbContext db, CancellationToken ct, List<BusinessNotice> notices)
        {
            // Today's calendar day is taken in the business-day offset, so the window runs from
            // local midnight to the next local midnight, expressed in UTC. For example, with an
            // offset of +02:00, today starts at 22:00 UTC the previous day.
            DateTimeOffset start = new DateTimeOffset(today, TimeOnly.MinValue, BusinessDayOffset).ToUniversalTime(),
                           finish = start.AddDays(1);
            // Query filters are bypassed so that every business is counted in one grouped query. A
            // business with no live appointments today gets no group and therefore no alert.
            var counts = await db.Appointments.IgnoreQueryFilters().AsNoTracking()
                                        .Where(appointment => appointment.ScheduledStartUtc >= start &&
                                                              appointment.ScheduledStartUtc < finish &&
                                                              (appointment.Status == AppointmentStatus.Scheduled || appointment.Status == AppointmentStatus.Confirmed))
                                                              .GroupBy(appointment => appointment.BusinessId
                                        )
                                        .Select(group => new { BusinessId = group.Key, Count = group.Count() })
                                        .ToListAsync(ct);

            // Each count is at least 1 because it comes from a non-empty group. Plural() handles
            // the "1 appointment" versus "n appointments" wording.
            notices.AddRange(counts.Select(result => new BusinessNotice(result.BusinessId,
                                                               UserNoticeType.AppointmentToday,
                                                               $"{result.Count} appointment{Plural(result.Count)} today",
                                                               $"You have {result.Count} service appointment{Plural(result.Count)} scheduled for today.",
                                                               "/services",
                                                               null)));
        }

        /// <summary>
        /// The per-business day-end summaries, one pass per summary slot; returns the SMS digests
        /// to send.
        /// </summary>
        private static async Task<List<(DayEndSummary.Figures Figures, string Text)>> FireDailyRunsAsync(AppDbContext db, DateOnly today, CancellationToken ct, List<BusinessNotice> notices)
        {
            // The hour is read in the same business-day offset as today, so each slot becomes due
            // by local clock time rather than by UTC.
            int hour = (DateTimeOffset.UtcNow + BusinessDayOffset).Hour;
            var smsDigests = new List<(DayEndSummary.Figures Figures, string Text)>();
            foreach (var slot in new[] { DayEndSummary.Slot.Midday, DayEndSummary.Slot.Evening })
            {
                // Both slots share one dedupe key per day. ClaimAsync, which takes the slot, is
                // what keeps them apart.
                var due = await DayEndSummary.DueAsync(db, today, hour, DedupeKey(UserNoticeType.DayEndSummary, today), ct, slot);
                if (due.Count == 0)
                {
                    continue;
                }
                // Figures are fetched only for due businesses. Only those with activity on the day
                // get a summary.
                var figures = await DayEndSummary.FiguresAsync(db, due.Select(d => d.BusinessId).ToList(), today, ct);
                // SMS opt-in is looked up per business from the due list, so figures that are not
                // due never produce a text.
                HashSet<Guid> dueSms = due.Where(d => d.Sms).Select(d => d.BusinessId).ToHashSet();
                var eligibleFigures = figures.Where(f => f.HadActivity);

                foreach (var business in eligibleFigures)
                {
                    // Claim the summary for this business first, so it fires only once.
                    if (!await DayEndSummary.ClaimAsync(db, business.BusinessId, today, ct, slot))
                    {
                        continue;
                    }
                    (string title, string body) = DayEndSummary.Text(business, slot);
                    notices.Add(new BusinessNotice(business.BusinessId,
                                          UserNoticeType.DayEndSummary,
                                          title,
                                          body,
                                          "/dashboard",
                                          slot == DayEndSummary.Slot.Midday ? $"dayend-midday:{today:yyyy-MM-dd}" : null));
                    // and its DIGEST SMS - one per business, never an SMS per transaction
                    if (dueSms.Contains(business.BusinessId))
                    {
                        // At most one digest is produced per business per slot, because the claim
                        // above has already skipped any repeat.
                        smsDigests.Add((business, DayEndSummary.SmsText(business, slot, 2)));
                    }
                }
            }
            return smsDigests;
        }
    }
}
