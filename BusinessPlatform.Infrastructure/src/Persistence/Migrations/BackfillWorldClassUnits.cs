using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260618181544_BackfillWorldClassUnits")]
    public partial class BackfillWorldClassUnits : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Business-scoped backfill. For every existing business, insert any missing
            // world-class unit codes (matched by Symbol within the business). This
            // preserves data on upgrade while upgrading businesses that were seeded
            // before the world-class catalog landed.
            migrationBuilder.Sql(@"
INSERT INTO units (""Id"", ""BusinessId"", ""Name"", ""Symbol"", ""Kind"", ""IsActive"", ""IsDeleted"", ""CreatedAtUtc"", ""CreatedByUserId"")
SELECT gen_random_uuid(), b.""Id"", v.name, v.symbol, v.kind, true, false, now(), '00000000-0000-0000-0000-000000000000'
FROM businesses b
CROSS JOIN (VALUES
    ('Piece','pcs',0), ('Dozen','dzn',0), ('Pair','pr',0), ('Set','set',0),
    ('Box','box',0), ('Carton','ctn',0), ('Packet','pkt',0), ('Bag','bag',0),
    ('Bundle','bdl',0), ('Roll','roll',0), ('Sheet','sht',0), ('Bottle','btl',0),
    ('Kilogram','kg',1), ('Gram','g',1), ('Metric Ton','ton',1), ('Pound','lb',1),
    ('Litre','L',2), ('Millilitre','ml',2),
    ('Meter','m',3), ('Centimeter','cm',3), ('Foot','ft',3), ('Inch','in',3),
    ('Square Foot','sft',4), ('Square Meter','sqm',4),
    ('Hour','hr',5), ('Day','day',5), ('Night','night',5), ('Month','mo',5),
    ('Service','svc',99), ('Session','sesn',99), ('Person','pax',99), ('Test','test',99),
    ('Sample','smpl',99), ('Trip','trip',99), ('Seat','seat',99)
) AS v(name, symbol, kind)
WHERE b.""IsDeleted"" = false
  AND NOT EXISTS (
      SELECT 1 FROM units u
      WHERE u.""BusinessId"" = b.""Id"" AND u.""Symbol"" = v.symbol AND u.""IsDeleted"" = false
  );
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // No-op. Rollback would destroy potentially-converted data; keep the additive rows.
        }
    }
}
