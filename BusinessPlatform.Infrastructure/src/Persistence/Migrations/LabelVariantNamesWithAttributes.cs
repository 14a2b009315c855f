using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

/// <summary>
/// Data fix that derives each variant name from the variant's OWN AttributesJson, only where the
/// join is total and the result is unique.
///
/// SAFETY, per variant:
///   - AttributesJson is an OBJECT.
///   - Every " / "-delimited name segment maps to a non-blank attribute KEY (no orphan segment).
///   - The segments map to distinct keys, and the number of named segments == the number of
///     attribute keys (nothing left over).
///   - The constructed string is BOUNDED by the VariantName VARCHAR(256).
///
/// Name pattern after the fix: "key: value" segments joined by ", " ORDER BY the original segment
/// order (the ordinal from string_to_array ... WITH ORDINALITY) so the name keeps its author order.
/// </summary>
[DbContext(typeof(AppDbContext))]
[Migration("20260929204554_LabelVariantNamesWithAttributes")]
public partial class LabelVariantNamesWithAttributes : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Example: "Red / Large" with {"color":"Red","size":"Large"} becomes "color: Red, size:
        // Large". When several keys share a segment's value, min() picks one, and the
        // distinct_keys check then rejects any name that reuses a key. count(key) skips NULLs, so
        // n = matched only when every segment found a key. A NULL VariantName yields no parts and
        // stays untouched. Names longer than 256 are cut, not skipped. Down is empty, so rolling
        // back leaves the new names in place.
        migrationBuilder.Sql(@"
WITH parts AS (
    SELECT v.""Id"", p.part, p.ord,
           (SELECT min(e.key) FROM jsonb_each_text(v.""AttributesJson"") e
             WHERE e.value = p.part AND btrim(e.key) <> '') AS key
      FROM product_variants v
     CROSS JOIN LATERAL unnest(string_to_array(v.""VariantName"", ' / ')) WITH ORDINALITY AS p(part, ord)
     WHERE jsonb_typeof(v.""AttributesJson"") = 'object'
),
relabel AS (
    SELECT ""Id"",
           string_agg(key || ': ' || part, ', ' ORDER BY ord) AS new_name,
           count(*) AS n, count(key) AS matched, count(DISTINCT key) AS distinct_keys
      FROM parts
     GROUP BY ""Id""
)
UPDATE product_variants v
   SET ""VariantName"" = left(r.new_name, 256),
       ""UpdatedAtUtc"" = now()
  FROM relabel r
 WHERE v.""Id"" = r.""Id""
   AND r.n = r.matched
   AND r.distinct_keys = r.n
   AND r.n = (SELECT count(*) FROM jsonb_object_keys(v.""AttributesJson""));
");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
    }
}
