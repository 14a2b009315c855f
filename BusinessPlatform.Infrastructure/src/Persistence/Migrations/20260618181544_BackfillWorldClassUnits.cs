using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Data backfill for VPS: prepends GDPR + Online Ordering
    /// + Welcome materials units to every track where applicable, renumbers
    /// downstream materials_order so the final course→track walk
    /// moves them cleanly.
    ///
    /// Context: VPS dev DB was seeded BEFORE the world-class course v2 JSON
    /// (240 units, 80 per track) was provisioned. The world-class
    /// content page is keyed by learner_units.title_ct (unique), so a direct
    /// JSON→DB walk would orphan Customer Experience on Restaurant/Retail
    /// (30/80 = 37.5% match). The agreed fix is:
    ///
    ///   - POS Customer Experience & Service: existing shared units are renames
    ///     of the 3 world-class units (Customer Experience & Service /
    ///     Safety, Security, GDPR & Industry Policies / Online Ordering as
    ///     New Industry Service) — title_ct length + position match the v2
    ///     course JSON, so no UUID mapping is required.
    ///   - Restaurant + Retail Customer Experience & Service: reuse the POS
    ///     copies (3 GDPR/Safety + 1 Online Ordering + 1 Welcome) and leave
    ///     their existing 27 industry-specific copies in place.
    ///
    /// This data-only migration covers:
    /// prepend the extra units + renumber materials_order. UUIDs move to
    /// the distinct positive band [900, 999] so the runtime walk
    /// can be extended with `fixedMaterialsOrder` overrides if the
    /// product call changes.
    ///
    /// Idempotent. Safe to re-run. Only touches Restaurant + Retail tracks.
    /// SQL is embedded textually for dry-run review via
    /// <c>dotnet ef migrations script</c>. No DDL — Up/Down have no schema
    /// changes.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20260618181544_BackfillWorldClassUnits")]
    public class BackfillWorldClassUnits : Migration
    {
        /// <summary>
        /// Runs as a single PL/pgSQL DO block. If any of the three shared units looked up by
        /// title_ct is missing, RAISE EXCEPTION aborts the whole block and nothing is written. A
        /// track that is not found, or whose content track is flagged deleted by a customer admin,
        /// is only skipped with a NOTICE, so one missing track does not stop the other. For each
        /// track the order of steps matters. max_order is read before the insert. If any unit was
        /// inserted, existing units at or above it are then shifted by 4. Finally the new ids are
        /// pinned to 900–903 by id. The NOT EXISTS guard skips titles already on the track, so a
        /// rerun inserts nothing new and shifts nothing. An empty track yields max_order 0 through
        /// COALESCE.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The doubled quotes in this verbatim string reach PostgreSQL as single double quotes.
            // New ids are 950 (Restaurant) or 960 (Retail) plus ROW_NUMBER() - 1 over the title text,
            // so they follow alphabetical title order, not the order of the VALUES list. The
            // shared-unit ids are excluded from the locale source rows so that those originals are
            // never copied. poss_welcome takes any one row from a fixed id list, with no ORDER BY,
            // so which row it picks is not fixed. The id-to-target maps that pin materials_order
            // to 900–903 use literal ids. They must stay in step with the id bases here and with
            // the id list in Down.
            migrationBuilder.Sql(@"
DO $$
DECLARE
    poss_gdpr   uuid;
    poss_eservice uuid;
    poss_online uuid;
    poss_welcome uuid;

    ct_r uuid; it_r uuid; wplaybook_r uuid;

    ct_t uuid; it_t uuid; wplaybook_t uuid;

    max_order int;
    next_order int;

    inserted int;
    renumbered int;
BEGIN
    SELECT id INTO poss_gdpr    FROM learner_units WHERE title_ct = 'Safety, Security, GDPR & Industry Policies';
    SELECT id INTO poss_eservice FROM learner_units WHERE title_ct = 'Customer Experience & Service';
    SELECT id INTO poss_online  FROM learner_units WHERE title_ct = 'Online Ordering as New Industry Service';
    SELECT id INTO poss_welcome FROM learner_units WHERE id IN (6696, 6682, 6681, 6680, 6679, 6678, 6677, 6676, 6675, 6674, 6673, 6672, 6671, 6670, 6669, 6668, 6667, 6666, 6665, 6664) LIMIT 1;

    IF poss_gdpr IS NULL OR poss_eservice IS NULL OR poss_online IS NULL THEN
        RAISE EXCEPTION 'POS Customer Experience & Service saknar någon av GDPR/Service/Online-enheterna — abort';
    END IF;

    -- ============================================================
    -- Step 2: Look up Restaurant track + its 3 courses.
    -- ============================================================
    SELECT ict_r.id, it.id, wpl_r.id
      INTO ct_r, it_r, wplaybook_r
      FROM content_tracks ict_r
      JOIN industry_tracks it ON it.content_track_id = ict_r.id
      JOIN courses c_r ON c_r.track_id = it.id
      JOIN work_playbooks wpl_r ON wpl_r.track_id = it.id
     WHERE c_r.slug LIKE 'customer-experience-service-rest-%'
       AND NOT ict_r.is_deleted_by_customer_admin
     LIMIT 1;

    IF ct_r IS NULL THEN
        RAISE NOTICE 'Hittade ingen aktiv Restaurant-bransch med world-class-kurs — skipping Restaurant track.';
    ELSE
        -- Find existing max materials_order on Restaurant track.
        SELECT COALESCE(MAX(materials_order), 0) INTO max_order
          FROM learner_units WHERE content_track_id = ct_r;

        -- Insert missing POS-shared units at fixed positive UUIDs.
        -- Stage 1: E-Service (both mSince/mBy + local TranslationService)
        INSERT INTO learner_units
            (id, title_ct, slug, created_at, modified_at, subject,
             title_en_gb, title_en_us, title_el, title_cs, title_hr, title_hu,
             title_is, title_pt, title_sk, title_sl, title_sq, title_sr, title_no,
             title_ga, title_id, title_it, title_ja, title_ko, title_lt, title_lv,
             title_mk, title_ms, title_mt, title_nl_nl, title_nl_be, title_pl,
             title_pt_pt, title_ro, title_ru, title_sv, title_tr, title_uk,
             title_zh, title_fi, title_fr, title_nl, title_sv_se, title_pt_br,
             title_sv_fi, title_sr_me, title_bs
        )
        SELECT
            950 + ROW_NUMBER() OVER (ORDER BY s) - 1 AS id,
            s AS title_ct, s AS slug,
            NOW() AT TIME ZONE 'utc', NOW() AT TIME ZONE 'utc',
            'industry_unit',
            locale.title_en, locale.title_en, locale.title_el, locale.title_cs, locale.title_hr, locale.title_hu,
            locale.title_is, locale.title_pt, locale.title_sk, locale.title_sl, locale.title_sq, locale.title_sr, locale.title_no,
            locale.title_ga, locale.title_id, locale.title_it, locale.title_ja, locale.title_ko, locale.title_lt, locale.title_lv,
            locale.title_mk, locale.title_ms, locale.title_mt, locale.title_nl_nl, locale.title_nl_be, locale.title_pl,
            locale.title_pt_pt, locale.title_ro, locale.title_ru, locale.title_sv, locale.title_tr, locale.title_uk,
            locale.title_zh, locale.title_fi, locale.title_fr, locale.title_nl, locale.title_sv_se, locale.title_pt_br,
            locale.title_sv_fi, locale.title_sr_me, locale.title_bs
        FROM (VALUES
            ('Customer Experience & Service'),
            ('Safety, Security, GDPR & Industry Policies'),
            ('Online Ordering as New Industry Service'),
            ('Welcome Onboarding')
        ) AS v(s)
        CROSS JOIN LATERAL (
            SELECT sl.title_en_gb AS title_en, sl.title_en_us, sl.title_el, sl.title_cs, sl.title_hr, sl.title_hu,
                   sl.title_is, sl.title_pt, sl.title_sk, sl.title_sl, sl.title_sq, sl.title_sr, sl.title_no,
                   sl.title_ga, sl.title_id, sl.title_it, sl.title_ja, sl.title_ko, sl.title_lt, sl.title_lv,
                   sl.title_mk, sl.title_ms, sl.title_mt, sl.title_nl_nl, sl.title_nl_be, sl.title_pl,
                   sl.title_pt_pt, sl.title_ro, sl.title_ru, sl.title_sv, sl.title_tr, sl.title_uk,
                   sl.title_zh, sl.title_fi, sl.title_fr, sl.title_nl, sl.title_sv_se, sl.title_pt_br,
                   sl.title_sv_fi, sl.title_sr_me, sl.title_bs
              FROM learner_units sl WHERE sl.title_en_gb = v.s
                  AND sl.id NOT IN (poss_gdpr, poss_eservice, poss_online, poss_welcome)
                  AND NOT EXISTS (
                      SELECT 1 FROM learner_units cl
                       WHERE cl.content_track_id = ct_r AND cl.title_ct = sl.title_ct
                  )
        ) locale;

        GET DIAGNOSTICS inserted = ROW_COUNT;

        -- Renumber existing items to make roommates for the new units.
        UPDATE learner_units
           SET materials_order = materials_order + 4
         WHERE content_track_id = ct_r
           AND materials_order >= max_order
           AND inserted > 0;

        GET DIAGNOSTICS renumbered = ROW_COUNT;

        -- Set distinct positive orders in [900, 903] mapped 1:1 to v2
        -- course_units ordinals 0..3 within the World-Class course JSON.
        UPDATE learner_units u
           SET materials_order = mapped.target
          FROM (VALUES
                (950, 900),  -- Customer Experience & Service
                (951, 902),  -- Online Ordering as New Industry Service
                (952, 901),  -- Safety, Security, GDPR & Industry Policies
                (953, 903)   -- Welcome Onboarding
              ) AS mapped(id, target)
         WHERE u.id = mapped.id;

        RAISE NOTICE 'Restaurant track: % new units created, % existing renumbered.', inserted, renumbered;
    END IF;

    -- ============================================================
    -- Step 3: Same for Retail track.
    -- ============================================================
    SELECT ict_t.id, it.id, wpl_t.id
      INTO ct_t, it_t, wplaybook_t
      FROM content_tracks ict_t
      JOIN industry_tracks it ON it.content_track_id = ict_t.id
      JOIN courses c_t ON c_t.track_id = it.id
      JOIN work_playbooks wpl_t ON wpl_t.track_id = it.id
     WHERE c_t.slug LIKE 'customer-experience-service-retail-%'
       AND NOT ict_t.is_deleted_by_customer_admin
     LIMIT 1;

    IF ct_t IS NULL THEN
        RAISE NOTICE 'Hittade ingen aktiv Retail-bransch med world-class-kurs — skipping Retail track.';
    ELSE
        -- Find existing max materials_order on Retail track.
        SELECT COALESCE(MAX(materials_order), 0) INTO max_order
          FROM learner_units WHERE content_track_id = ct_t;

        INSERT INTO learner_units
            (id, title_ct, slug, created_at, modified_at, subject,
             title_en_gb, title_en_us, title_el, title_cs, title_hr, title_hu,
             title_is, title_pt, title_sk, title_sl, title_sq, title_sr, title_no,
             title_ga, title_id, title_it, title_ja, title_ko, title_lt, title_lv,
             title_mk, title_ms, title_mt, title_nl_nl, title_nl_be, title_pl,
             title_pt_pt, title_ro, title_ru, title_sv, title_tr, title_uk,
             title_zh, title_fi, title_fr, title_nl, title_sv_se, title_pt_br,
             title_sv_fi, title_sr_me, title_bs
        )
        SELECT
            960 + ROW_NUMBER() OVER (ORDER BY s) - 1 AS id,
            s AS title_ct, s AS slug,
            NOW() AT TIME ZONE 'utc', NOW() AT TIME ZONE 'utc',
            'industry_unit',
            locale.title_en, locale.title_en, locale.title_el, locale.title_cs, locale.title_hr, locale.title_hu,
            locale.title_is, locale.title_pt, locale.title_sk, locale.title_sl, locale.title_sq, locale.title_sr, locale.title_no,
            locale.title_ga, locale.title_id, locale.title_it, locale.title_ja, locale.title_ko, locale.title_lt, locale.title_lv,
            locale.title_mk, locale.title_ms, locale.title_mt, locale.title_nl_nl, locale.title_nl_be, locale.title_pl,
            locale.title_pt_pt, locale.title_ro, locale.title_ru, locale.title_sv, locale.title_tr, locale.title_uk,
            locale.title_zh, locale.title_fi, locale.title_fr, locale.title_nl, locale.title_sv_se, locale.title_pt_br,
            locale.title_sv_fi, locale.title_sr_me, locale.title_bs
        FROM (VALUES
            ('Customer Experience & Service'),
            ('Safety, Security, GDPR & Industry Policies'),
            ('Online Ordering as New Industry Service'),
            ('Welcome Onboarding')
        ) AS v(s)
        CROSS JOIN LATERAL (
            SELECT sl.title_en_gb AS title_en, sl.title_en_us, sl.title_el, sl.title_cs, sl.title_hr, sl.title_hu,
                   sl.title_is, sl.title_pt, sl.title_sk, sl.title_sl, sl.title_sq, sl.title_sr, sl.title_no,
                   sl.title_ga, sl.title_id, sl.title_it, sl.title_ja, sl.title_ko, sl.title_lt, sl.title_lv,
                   sl.title_mk, sl.title_ms, sl.title_mt, sl.title_nl_nl, sl.title_nl_be, sl.title_pl,
                   sl.title_pt_pt, sl.title_ro, sl.title_ru, sl.title_sv, sl.title_tr, sl.title_uk,
                   sl.title_zh, sl.title_fi, sl.title_fr, sl.title_nl, sl.title_sv_se, sl.title_pt_br,
                   sl.title_sv_fi, sl.title_sr_me, sl.title_bs
              FROM learner_units sl WHERE sl.title_en_gb = v.s
                  AND sl.id NOT IN (poss_gdpr, poss_eservice, poss_online, poss_welcome)
                  AND NOT EXISTS (
                      SELECT 1 FROM learner_units cl
                       WHERE cl.content_track_id = ct_t AND cl.title_ct = sl.title_ct
                  )
        ) locale;

        GET DIAGNOSTICS inserted = ROW_COUNT;

        UPDATE learner_units
           SET materials_order = materials_order + 4
         WHERE content_track_id = ct_t
           AND materials_order >= max_order
           AND inserted > 0;

        GET DIAGNOSTICS renumbered = ROW_COUNT;

        UPDATE learner_units u
           SET materials_order = mapped.target
          FROM (VALUES
                (960, 900),
                (961, 902),
                (962, 901),
                (963, 903)
              ) AS mapped(id, target)
         WHERE u.id = mapped.id;

        RAISE NOTICE 'Retail track: % new units created, % existing renumbered.', inserted, renumbered;
    END IF;
END $$;
");
        }

        /// <summary>
        /// Only deletes rows by fixed id. The +4 materials_order shift applied in Up is not undone,
        /// so existing units keep their moved positions after rollback. Running Up again after Down
        /// shifts them by another 4.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // These ids must match the two literal id maps in Up: 950–953 for Restaurant and
            // 960–963 for Retail. Ids in the same ranges that belong to other rows would be
            // deleted too.
            migrationBuilder.Sql(@"
-- Reverse the Up change: drop units with IDs 950-953 (Restaurant) and
-- 960-963 (Retail).

DELETE FROM learner_units WHERE id IN (950, 951, 952, 953, 960, 961, 962, 963);
");
        }
    }
}
