using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Slice 4 — the Party Management rules layer.
    /// (a) <c>LastActivityOn</c>: a denormalised last-activity date per party so the
    ///     At-risk needs-attention section is a flat read; backfilled from the latest
    ///     posted, non-reversal journal entry date of each party.
    /// (b) <c>PhoneNormalized</c>: the canonical digits of the Phone number, for duplicate
    ///     enforcement and leak-proof find-or-create matching; backfilled first (valid
    ///     normalised numbers only), and a unique (BusinessId, PhoneNormalized) partial
    ///     index over the surviving rows blocks new duplicates. (`Phone` keeps the raw
    ///     form.)
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261116204825_PartyRules")]
    public partial class PartyRules : Migration
    {
        /// <summary>
        /// Phone backfill pipeline: digits are stripped of every non-digit after Bengali numerals
        /// become ASCII, a leading 00 is dropped, then a 13-digit 880 prefix or a bare 10-digit
        /// number starting 1 becomes an 11-digit 0-prefixed form. Only results matching 01[3-9]
        /// plus eight digits are kept, e.g. "+880 1712-345678" becomes 01712345678.
        /// </summary>
        public const string BackfillPhoneSql = """
            UPDATE parties p SET "PhoneNormalized" = k.norm
            FROM (
              SELECT n."Id", n.norm,
                     row_number() OVER (PARTITION BY n."BusinessId", n.norm ORDER BY n."CreatedAtUtc", n."Id") AS rn
              FROM (
                SELECT s."Id", s."BusinessId", s."CreatedAtUtc",
                       CASE WHEN s.d ~ '^01[3-9][0-9]{8}$' THEN s.d END AS norm
                FROM (
                  SELECT x."Id", x."BusinessId", x."CreatedAtUtc",
                         CASE WHEN x.d1 LIKE '880%' AND length(x.d1) = 13 THEN '0' || substr(x.d1, 4)
                              WHEN length(x.d1) = 10 AND x.d1 LIKE '1%' THEN '0' || x.d1
                              ELSE x.d1 END AS d
                  FROM (
                    SELECT q."Id", q."BusinessId", q."CreatedAtUtc",
                           CASE WHEN q.d0 LIKE '00%' THEN substr(q.d0, 3) ELSE q.d0 END AS d1
                    FROM (
                      SELECT "Id", "BusinessId", "CreatedAtUtc",
                             regexp_replace(translate("Phone", '০১২৩৪৫৬৭৮৯', '0123456789'), '[^0-9]', '', 'g') AS d0
                      FROM parties
                      WHERE "IsDeleted" = false AND "Phone" IS NOT NULL
                    ) q
                  ) x
                ) s
              ) n
              WHERE n.norm IS NOT NULL
            ) k
            WHERE p."Id" = k."Id" AND k.rn = 1
            """;

        /// <summary>
        /// Source 2 entries are excluded alongside unposted entries and reversals; parties with no
        /// qualifying lines keep a NULL LastActivityOn.
        /// </summary>
        public const string BackfillActivitySql = """
            UPDATE parties p SET "LastActivityOn" = s.last_day
            FROM (
              SELECT l."PartyId", max(j."Date") AS last_day
              FROM journal_lines l
              JOIN journal_entries j ON j."Id" = l."JournalEntryId"
              WHERE l."PartyId" IS NOT NULL AND j."IsPosted" AND NOT j."IsReversal" AND j."Source" <> 2
              GROUP BY l."PartyId"
            ) s
            WHERE p."Id" = s."PartyId"
            """;

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<DateOnly>(
                name: "LastActivityOn",
                table: "parties",
                type: "date",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PhoneNormalized",
                table: "parties",
                type: "character varying(16)",
                maxLength: 16,
                nullable: true);

            // Backfill phones FIRST: the unique index must land over the final values
            // (and rows whose number would collide, or fails to normalise, keep NULL).
            migrationBuilder.Sql(BackfillPhoneSql);
            // Deleted rows are skipped only by the phone backfill; this one fills every party that
            // has matching journal lines.
            migrationBuilder.Sql(BackfillActivitySql);

            migrationBuilder.CreateIndex(
                name: "IX_parties_BusinessId_LastActivityOn",
                table: "parties",
                columns: new[] { "BusinessId", "LastActivityOn" });

            // The filter must match the backfill's scope: deleted rows and NULLs are left out, so
            // soft-deleted parties never block reuse of a number.
            migrationBuilder.CreateIndex(
                name: "IX_parties_BusinessId_PhoneNormalized",
                table: "parties",
                columns: new[] { "BusinessId", "PhoneNormalized" },
                unique: true,
                filter: "\"PhoneNormalized\" IS NOT NULL AND \"IsDeleted\" = false");
        }

        /// <summary>
        /// Indexes are dropped before their columns; the backfilled values are lost and a repeated
        /// Up derives them again.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_parties_BusinessId_LastActivityOn",
                table: "parties");

            migrationBuilder.DropIndex(
                name: "IX_parties_BusinessId_PhoneNormalized",
                table: "parties");

            migrationBuilder.DropColumn(
                name: "LastActivityOn",
                table: "parties");

            migrationBuilder.DropColumn(
                name: "PhoneNormalized",
                table: "parties");
        }
    }
}
