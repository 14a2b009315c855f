/*
 * Builds Entity Framework Core filters and orderings for product and party search. Products ANDs
 * the query's words by chaining Where calls, and each word ORs the predicates built for its forms
 * by ProductStarts or ProductContains. Those predicates test product columns and subqueries over
 * variants, barcodes, brands and categories. ProductsAsync picks a tier by counting: exact code,
 * then strict, then loose. ByRelevance and the OrElse and AndAlso helpers merge lambdas into one
 * expression tree by rebinding every body to a single parameter with Swap.
 */
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using WordForm = BusinessPlatform.Application.Common.SearchTerms.WordForm;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Shared query search: every word of the query must match one of the searchable fields,
/// where any of the word's forms may match. Strict tier: the form matches at a word start.
/// loose = fallback tier: every field only has to contain the form.
/// </summary>
public static class SearchFilters
{
    /// <summary>
    /// Passed to every Regex.IsMatch inside the query expressions, so all word-start and phrase
    /// tests ignore case.
    /// </summary>
    private const RegexOptions Ci = RegexOptions.IgnoreCase;

    public static IQueryable<Product> Products(IQueryable<Product> q, AppDbContext db, string? query, bool loose = false)
    {
        var words = SearchTerms.Words(query);
        // A query with text but no usable words returns no rows instead of everything; a null or
        // blank query yields no words and returns q unfiltered.
        if (words.Count == 0 && !string.IsNullOrWhiteSpace(query)) return q.Where(_ => false);
        foreach (var word in words)
        {
            Expression<Func<Product, bool>>? pred = null;
            foreach (var w in word.Forms)
            {
                var p = loose ? ProductContains(db, w) : ProductStarts(db, w);
                // Forms of one word are ORed, so any spelling of the word is enough.
                pred = pred is null ? p : OrElse(pred, p);
            }
            // Each Where adds an AND, so every word must match somewhere; this relies on each word
            // having at least one form.
            q = q.Where(pred!);
        }
        return q;
    }

    /// <summary>Tries an exact code lookup (SKU, variant SKU or barcode) first, then the
    /// word-start search; when that finds nothing, falls back to the loose tier and flags it.</summary>
    public static async Task<(IQueryable<Product> query, int total, bool loose)> ProductsAsync(
        IQueryable<Product> q, AppDbContext db, string? query, CancellationToken ct)
    {
        var code = query?.Trim();
        // Treated as a possible code only if it has at least three characters, no whitespace and
        // at least one digit: "AB12" qualifies, "cable" or "AB 12" does not.
        if (code is { Length: >= 3 } && !code.Any(char.IsWhiteSpace) && code.Any(char.IsDigit))
        {
            var byCode = q.Where(p => p.Sku == code
                || db.ProductVariants.Where(v => v.Sku == code).Select(v => v.ProductId).Contains(p.Id)
                || db.ProductBarcodes.Where(b => b.Barcode == code).Select(b => b.ProductId).Contains(p.Id));
            var byCodeTotal = await byCode.CountAsync(ct);
            // Exact code hits replace the text search entirely; with zero hits control falls
            // through to the strict tier.
            if (byCodeTotal > 0) return (byCode, byCodeTotal, false);
        }

        var strict = Products(q, db, query);
        var total = await strict.CountAsync(ct);
        // Loose is tried only when strict found nothing and there are words; with no words both
        // tiers would return the same rows.
        if (total > 0 || SearchTerms.Words(query).Count == 0) return (strict, total, false);
        var loose = Products(q, db, query, loose: true);
        return (loose, await loose.CountAsync(ct), true);
    }

    /// <summary>Exactness rank for result ordering: full-phrase matches (0) first, then
    /// names where every word matches at a word start (1), the rest (2); ties by name.</summary>
    public static IOrderedQueryable<Product> ByRelevance(IQueryable<Product> q, string? query)
    {
        var words = SearchTerms.Words(query);
        if (words.Count == 0) return q.OrderBy(p => p.Name);
        var phrase = SearchTerms.PhraseRegex(words);
        Expression<Func<Product, bool>>? all = null;
        foreach (var w in words)
        {
            Expression<Func<Product, bool>>? word = null;
            foreach (var f in w.Forms)
            {
                var rx = f.WordStart;
                Expression<Func<Product, bool>> form = p => Regex.IsMatch(p.Name, rx, Ci);
                word = word is null ? form : OrElse(word, form);
            }
            // all ends up as an AND over words of an OR over each word's forms, the same shape the
            // strict filter uses, but tested on Name only.
            all = all is null ? word : AndAlso(all, word!);
        }
        Expression<Func<Product, bool>> whole = p => Regex.IsMatch(p.Name, phrase, Ci);
        // The phrase lambda is rebound to all's parameter so both bodies can sit in one
        // conditional with a single parameter.
        var param = all!.Parameters[0];
        // Nested conditionals give rank 0 when the phrase regex matches, else 1 when every word
        // matches at a word start, else 2; OrderBy sorts ascending, so rank 0 comes first.
        var bodies = Expression.Condition(Rebind(whole, param), Expression.Constant(0), 
            Expression.Condition(all!.Body, Expression.Constant(1), Expression.Constant(2)));
        var lambda = Expression.Lambda<Func<Product, int>>(bodies, param);
        return q.OrderBy(lambda).ThenBy(p => p.Name);
    }

    private static Expression<Func<Product, bool>> ProductStarts(AppDbContext db, WordForm w)
    {
        // Each text field needs both the ILike pattern and the word-start regex to match.
        var like = w.Like;
        var rx = w.WordStart;
        var compact = w.Compact;
        var variantHits = db.ProductVariants
            .Where(v => (EF.Functions.ILike(v.VariantName, like, "\\") && Regex.IsMatch(v.VariantName, rx, Ci))
                     || (EF.Functions.ILike(v.Sku, like, "\\") && Regex.IsMatch(v.Sku, rx, Ci)))
            .Select(v => v.ProductId);
        // Drops the pattern's first character; Like must be at least one character long, or this
        // slice throws.
        var codeStart = like[1..];
        // Patterns of eight or more characters are also tried whole against barcodes; a null here
        // disables that branch.
        var codeLong = like.Length >= 8 ? like : null;
        var barcodeHits = db.ProductBarcodes
            .Where(b => EF.Functions.ILike(b.Barcode, codeStart, "\\") || codeLong != null && EF.Functions.ILike(b.Barcode, codeLong, "\\"))
            .Select(b => b.ProductId);
        // The cast to Guid? gives the subquery the element type that Contains(p.BrandId) needs.
        var brandHits = db.Brands.Where(b => EF.Functions.ILike(b.Name, like, "\\") && Regex.IsMatch(b.Name, rx, Ci)).Select(b => (Guid?)b.Id);
        var categoryHits = db.Categories.Where(c => EF.Functions.ILike(c.Name, like, "\\") && Regex.IsMatch(c.Name, rx, Ci)).Select(c => c.Id);
        // The Compact test compares against the name with spaces removed and is skipped when
        // Compact is null.
        return p => (EF.Functions.ILike(p.Name, like, "\\") && Regex.IsMatch(p.Name, rx, Ci))
            || (compact != null && EF.Functions.ILike(p.Name.Replace(" ", ""), compact, "\\"))
            || (EF.Functions.ILike(p.Sku, like, "\\") && Regex.IsMatch(p.Sku, rx, Ci))
            || (p.Description != null && EF.Functions.ILike(p.Description, like, "\\") && Regex.IsMatch(p.Description, rx, Ci))
            || (p.Fits != null && EF.Functions.ILike(p.Fits, like, "\\") && Regex.IsMatch(p.Fits, rx, Ci))
            || variantHits.Contains(p.Id) || barcodeHits.Contains(p.Id)
            || brandHits.Contains(p.BrandId) || categoryHits.Contains(p.CategoryId);
    }

    /// <summary>
    /// Fallback tier: the same fields as ProductStarts, but with ILike alone, no regex and no
    /// barcode slicing. The space-stripped name is always tried with the normal pattern.
    /// </summary>
    private static Expression<Func<Product, bool>> ProductContains(AppDbContext db, WordForm w)
    {
        var like = w.Like;
        var variantHits = db.ProductVariants
            .Where(v => EF.Functions.ILike(v.VariantName, like, "\\") || EF.Functions.ILike(v.Sku, like, "\\"))
            .Select(v => v.ProductId);
        var barcodeHits = db.ProductBarcodes.Where(b => EF.Functions.ILike(b.Barcode, like, "\\")).Select(b => b.ProductId);
        var brandHits = db.Brands.Where(b => EF.Functions.ILike(b.Name, like, "\\")).Select(b => (Guid?)b.Id);
        var categoryHits = db.Categories.Where(c => EF.Functions.ILike(c.Name, like, "\\")).Select(c => c.Id);
        return p => EF.Functions.ILike(p.Name, like, "\\") || EF.Functions.ILike(p.Name.Replace(" ", ""), like, "\\") || EF.Functions.ILike(p.Sku, like, "\\")
            || (p.Description != null && EF.Functions.ILike(p.Description, like, "\\"))
            || (p.Fits != null && EF.Functions.ILike(p.Fits, like, "\\"))
            || variantHits.Contains(p.Id) || barcodeHits.Contains(p.Id)
            || brandHits.Contains(p.BrandId) || categoryHits.Contains(p.CategoryId);
    }

    /// <summary>OR of two predicates, with the second one's parameter rebound to the first's.</summary>
    private static Expression<Func<T, bool>> OrElse<T>(Expression<Func<T, bool>> a, Expression<Func<T, bool>> b)
        => Expression.Lambda<Func<T, bool>>(
            Expression.OrElse(a.Body, Rebind(b, a.Parameters[0])), a.Parameters[0]);

    /// <summary>AND of two predicates, with the second one's parameter rebound to the first's.</summary>
    private static Expression<Func<T, bool>> AndAlso<T>(Expression<Func<T, bool>> a, Expression<Func<T, bool>> b)
        => Expression.Lambda<Func<T, bool>>(
            Expression.AndAlso(a.Body, Rebind(b, a.Parameters[0])), a.Parameters[0]);

    /// <summary>
    /// Swaps e's parameter for to throughout its body; without this, a merged lambda would refer to
    /// a parameter it does not declare.
    /// </summary>
    private static Expression Rebind<T>(Expression<Func<T, bool>> e, ParameterExpression to)
        => new Swap(e.Parameters[0], to).Visit(e.Body);

    private sealed class Swap(ParameterExpression from, ParameterExpression to) : ExpressionVisitor
    {
        /// <summary>
        /// Matches the old parameter node by reference and leaves every other node unchanged.
        /// </summary>
        protected override Expression VisitParameter(ParameterExpression node)
            => node == from ? to : node;
    }

    /// <summary>
    /// Each pattern adds an AND, and a party matches a pattern through its name or a non-null
    /// phone; a query with no patterns returns q unfiltered.
    /// </summary>
    public static IQueryable<Party> Parties(IQueryable<Party> q, string? query)
    {
        foreach (var pat in SearchTerms.Patterns(query))
        {
            q = q.Where(p => EF.Functions.ILike(p.Name, pat, "\\") || (p.Phone != null && EF.Functions.ILike(p.Phone, pat, "\\")));
        }
        return q;
    }
}
