using BusinessPlatform.Application.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The id and number of the cashbook entries a page links to (an entry and the one that
/// replaced it), read in one query for the whole page.
/// </summary>
internal sealed class DocumentLinks
{
    private readonly Dictionary<Guid, string> _numbers;

    private DocumentLinks(Dictionary<Guid, string> numbers) => _numbers = numbers;

    public static async Task<DocumentLinks> ForCashbookAsync(AppDbContext db, IEnumerable<Guid?> ids, CancellationToken ct)
    {
        var wanted = ids.OfType<Guid>().Distinct().ToList();
        var numbers = wanted.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.CashbookEntries.AsNoTracking().Where(e => wanted.Contains(e.Id))
                .ToDictionaryAsync(e => e.Id, e => e.Number ?? "", ct);
        return new DocumentLinks(numbers);
    }

    /// <summary>The link to <paramref name="id"/>; null when there is none or the entry is gone.</summary>
    public DocumentLink? Of(Guid? id)
        => id is { } key && _numbers.TryGetValue(key, out var number) ? new DocumentLink(key, number) : null;
}
