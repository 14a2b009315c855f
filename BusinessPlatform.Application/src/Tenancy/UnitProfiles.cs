/*
 * Maps each BusinessType to the units its users may pick, along with a default base unit and, for
 * some types, a default secondary unit. Resolve builds each list by joining groups of units,
 * usually the shared CountCore family followed by units specific to that type. It then passes them
 * through With, which drops repeats. Each unit is one static UnitSpec instance shared by every
 * profile that offers it. Resolve keeps no mutable state and builds a fresh profile and array on
 * each call.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Tenancy;

/// <summary>
/// The working-unit set each business type sees in dropdowns. Counting
/// items live under Count; a pharmacy additionally gets strip/bottle, a
/// jewellery shop vori/ana/roti, a restaurant, a paper mart, a fuel
/// station its own fluid-and-volume set, a building material shop piece
/// and square-foot sizing, and a place stay its own room-and-night
/// measure.
/// </summary>
public static class UnitProfiles
{
    /// <summary>An ordered, de-duplicated unit set.</summary>
    private static UnitSpec[] With(params IEnumerable<UnitSpec>[] groups) =>
        groups.SelectMany(g => g).Distinct().ToArray();

    /// <summary>
    /// Units holds the dropdown contents in the order With produces them. DefaultSecondary stays
    /// null when an arm passes only two arguments; Grocery, for example, gets Piece and no
    /// secondary. As a positional record it compares its members by value, but Units is an array
    /// and arrays compare by reference. So two calls to Resolve for the same type yield profiles
    /// that are not equal.
    /// </summary>
    public sealed record UnitProfile(
        IReadOnlyList<UnitSpec> Units,
        UnitSpec DefaultBase,
        UnitSpec? DefaultSecondary = null);

    /// <summary>
    /// The discard arm catches any BusinessType without an arm of its own, including values cast
    /// from integers, so every input gets a profile. Arms that start with CountCore offer that
    /// family first and then their own units. Arms without it offer only what they list, so
    /// Restaurant has no Box or Case. With removes repeats: Grocery gets Carton from CountCore and
    /// lists it again, yet it appears once. Where a secondary is given, it shares the base's
    /// UnitKind, as Kilogram and Gram do for MeatFish, or Carton and Piece for Wholesale.
    /// </summary>
    public static UnitProfile Resolve(BusinessType type) => type switch
    {
        BusinessType.Pharmacy => new(With(CountCore,
            [Strip, Bottle, Tube, Vial, Ampoule, Sachet, Millilitre, Gram]), Strip, Piece),

        BusinessType.Grocery => new(With(CountCore,
            [Bag, Bottle, Sachet, Carton, Hali, Kilogram, Gram, Litre, Millilitre]), Piece),

        BusinessType.MeatFish => new(With(
            [Kilogram, Gram, Maund, Piece, Dozen, Hali, Bundle, Bag, Crate, Carton]), Kilogram, Gram),

        BusinessType.Market => new(With(CountCore,
            [Pair, Bag, Bottle, Sachet, Carton, Hali, Kilogram, Gram, Litre, Millilitre]), Piece),

        BusinessType.General => new(With(CountCore,
            [Pair, Bottle, Bag, Kilogram, Gram, Litre, Millilitre, Meter]), Piece),

        BusinessType.Paper => new(With(CountCore,
            [Ream, Bundle, Sheet, Roll, Pair, Meter]), Piece),

        BusinessType.Textile => new(With(CountCore,
            [Pair, Yard, Meter, Inch, Centimeter, Than, Roll, Bundle, Carton]), Piece),

        BusinessType.Electronics => new(With(CountCore,
            [Pair, Meter, Foot, Roll]), Piece),

        BusinessType.Cosmetics => new(With(CountCore,
            [Pair, Bottle, Tube, Sachet, Millilitre, Gram]), Piece),

        BusinessType.AutoParts => new(With(CountCore,
            [Pair, Litre, Millilitre, Meter, Foot, Kilogram, Gram, Service]), Piece),

        BusinessType.Hardware => new(With(CountCore,
            [Pair, Kilogram, Gram, Ton, Meter, Foot, Inch, Bundle, Bag, Roll, Sheet, Litre, Millilitre]), Piece),

        BusinessType.BuildingMaterials => new(With(
            [Piece, Bag, Bundle, Ton, Kilogram, Gram, Maund, CubicFoot, Foot, Meter, SquareFoot, Sheet]), Ton, Kilogram),

        BusinessType.PrintingPress => new(With(CountCore,
            [SquareFoot, SquareMeter, Meter, Foot, Carton, Bag, Kilogram]), Piece),

        BusinessType.Restaurant => new(With(
            [Piece, Dozen, Plate, Bowl, Cup, Packet, Bag, Bottle, Kilogram, Gram, Litre, Millilitre]), Plate),

        BusinessType.FastFood => new(With(
            [Piece, Plate, Cup, Bowl, Packet, Bottle, Kilogram, Gram, Litre, Millilitre]), Piece),

        BusinessType.Bakery => new(With(
            [Piece, Dozen, Packet, Box, Carton, Bag, Pound, Kilogram, Gram, Litre]), Piece),

        BusinessType.Wholesale => new(With(
            [Carton, Box, Piece, Dozen, Packet, Set, Bag, Bundle, Kilogram, Maund, Ton]), Carton, Piece),

        BusinessType.Hotel => new(With(
            [Night, Day, Room, Person, Hour, Piece, Plate, Trip, Service]), Night),

        BusinessType.Resort => new(With(
            [Night, Day, Room, Person, Hour, Piece, Plate, Trip, Service]), Night),

        BusinessType.Consultancy => new(With(
            [Service, Session, Hour, Day, Month, Person, Piece]), Service),

        BusinessType.Salon => new(With(
            [Service, Session, Hour, Person, Piece, Bottle, Tube, Sachet, Millilitre, Gram]), Service),

        BusinessType.Clinic => new(With(
            [Session, Person, Hour, Test, Piece, Service]), Session),

        BusinessType.Diagnostics => new(With(
            [Test, Sample, Person, Session, Piece]), Test),

        BusinessType.Transport => new(With(
            [Trip, Seat, Person, Kilometer, Day, Hour, Kilogram, Service]), Trip),

        BusinessType.Travel => new(With(
            [Person, Trip, Seat, Night, Day, Service]), Person),

        BusinessType.MobileBanking => new(With(
            [Transaction, Person, Piece, Sheet, Service]), Transaction),

        BusinessType.Microfinance => new(With(
            [Transaction, Person, Piece, Sheet, Service]), Transaction),

        BusinessType.Cooperative => new(With(
            [Transaction, Person, Piece, Sheet, Service]), Transaction),

        BusinessType.InternetProvider => new(With(
            [Month, Connection, Day, Piece, Meter, Foot, Roll]), Month),

        BusinessType.Jewellery => new(With(
            [Vori, Ana, Roti, Gram, Piece, Pair, Set, Service]), Vori, Ana),

        BusinessType.Stationary => new(With(CountCore,
            [Pair, Sheet, SquareFoot, CubicFoot, Foot, Inch, Service]), Piece),

        BusinessType.Cloth => new(With(CountCore,
            [Pair, Meter, Foot, Service]), Piece),

        BusinessType.Service => new(With(
            [Service, Hour, Piece, Pair, Set, Box, Meter, Foot, Litre, Millilitre]), Service),

        BusinessType.Animals => new(With(
            [Kilogram, Gram, Maund, Ton, Bag, Carton, Packet, Bottle, Litre, Millilitre, Piece, Vial]), Kilogram, Gram),

        BusinessType.Tailoring => new(With(
            [Service, Piece, Set, Pair, Yard, Meter, Inch, Than, Packet, Box]), Service),

        BusinessType.KitchenTools => new(With(CountCore,
            [Carton, Bag, Bundle, Roll, Pair, Kilogram, Gram, Ton, Litre, Meter, Yard]), Carton, Piece),

        BusinessType.Toys => new(With(
            [Carton, Box, Piece, Dozen, Packet, Set, Bag, Bottle, Kilogram, Litre]), Carton, Piece),

        BusinessType.SchoolAids => new(With(CountCore,
            [Pair, Bottle, Kilogram, Gram, Litre, Millilitre]), Piece),

        BusinessType.CrockeryPlastic => new(With(
            [Cylinder, Jar, Piece, Set, Kilogram, Litre]), Cylinder),

        BusinessType.Stationery => new(With(CountCore,
            [Ream, Sheet, Bundle]), Piece),

        BusinessType.DigitalCommerce => new(With(
            [Service, Piece, Copy, Sheet, Ream, Packet, Box, Roll, SquareFoot]), Piece),

        BusinessType.Education => new(With(
            [Month, Session, Hour, Person, Service, Piece]), Month),

        BusinessType.StudyPrepCenter => new(With(
            [Month, Day, Session, Person, Piece]), Month),

        BusinessType.Handicraft => new(With(
            [Piece, Pair, Set, Kilogram, Service]), Piece),

        BusinessType.VehicleShowroom => new(With(
            [Piece, Set, Pair, Litre]), Piece),

        BusinessType.FruitsVegetables => new(With(
            [Kilogram, Gram, Maund, Piece, Dozen, Hali, Crate, Litre, Bag]), Kilogram, Gram),

        BusinessType.SweetConfectionery => new(With(
            [Kilogram, Gram, Piece, Pound]), Kilogram, Gram),

        BusinessType.Dairy => new(With(
            [Litre, Millilitre, Kilogram, Gram, Piece, Packet, Bottle, Cup, Can]), Litre, Millilitre),

        BusinessType.Catering => new(With(
            [Plate, Person, Service, Day, Kilogram, Gram, Litre, Piece]), Plate),

        BusinessType.Optical => new(With(
            [Piece, Pair, Set, Box, Bottle, Service]), Piece),

        BusinessType.ElectricalGoods => new(With(CountCore,
            [Meter, Foot, Yard, Roll, Pair, Carton]), Piece),

        BusinessType.FuelStation => new(With(
            [Litre, Millilitre, Gallon, Drum, Tin, Kilogram, Gram, Bottle, Piece, Box, Bag]), Litre, Millilitre),

        BusinessType.Interior => new(With(
            [SquareFoot, Foot, Inch, Meter, Sheet, Piece, Kilogram, Service]), SquareFoot),

        BusinessType.RiceGrain => new(With(
            [Kilogram, Gram, Maund, Ton, Bag, Packet]), Kilogram, Gram),

        BusinessType.ColdStorage => new(With(
            [Bag, Maund, Kilogram, Ton, Month, Day, Service]), Bag),

        BusinessType.TelecomFranchise => new(With(
            [Piece, Transaction, Service, Box, Packet]), Piece),

        BusinessType.PetFood => new(With(CountCore,
            [Kilogram, Gram, Bag, Bottle, Pair, Service, Session]), Piece),

        BusinessType.Gym => new(With(
            [Hour, Session, Month, Person, Service, Piece, Bottle, Packet]), Hour),

        BusinessType.GiftsBirthday => new(With(
            [Piece, Dozen, Set, Packet, Kilogram, Gram, Bag, Litre, Millilitre, Bottle, Service]), Piece),

        BusinessType.GiftCorner => new(With(
            [Piece, Dozen, Box, Crate, Kilogram, Gram, Maund, Bag, Packet]), Piece),

        _ => new(With(CountCore,
            [Pair, Bottle, Kilogram, Gram, Litre, Millilitre, Meter, Foot]), Piece)
    };

    // Count
    public static readonly UnitSpec Piece = new("Piece", "pcs", UnitKind.Count);
    /// <summary>
    /// These constructions pass only a display name, a short symbol and a UnitKind, with no
    /// conversion factor. Nothing in this class relates Dozen to Piece, Carton to Box, or Vori to
    /// Ana.
    /// </summary>
    public static readonly UnitSpec Dozen = new("Dozen", "dzn", UnitKind.Count);
    public static readonly UnitSpec Pair = new("Pair", "pr", UnitKind.Count);
    public static readonly UnitSpec Set = new("Set", "set", UnitKind.Count);
    public static readonly UnitSpec Box = new("Box", "box", UnitKind.Count);
    public static readonly UnitSpec Carton = new("Carton", "ctn", UnitKind.Count);
    /// <summary>
    /// No arm names Case directly; it reaches profiles only through CountCore.
    /// </summary>
    public static readonly UnitSpec Case = new("Case", "case", UnitKind.Count);
    public static readonly UnitSpec Packet = new("Packet", "pkt", UnitKind.Count);
    public static readonly UnitSpec Bag = new("Bag", "bag", UnitKind.Count);
    public static readonly UnitSpec Bundle = new("Bundle", "bdl", UnitKind.Count);
    public static readonly UnitSpec Roll = new("Roll", "roll", UnitKind.Count);
    public static readonly UnitSpec Sheet = new("Sheet", "sht", UnitKind.Count);
    public static readonly UnitSpec Bottle = new("Bottle", "btl", UnitKind.Count);
    public static readonly UnitSpec Crate = new("Crate", "crt", UnitKind.Count);
    /// <summary>
    /// Drum and Tin, like Gallon, are offered only by the FuelStation arm.
    /// </summary>
    public static readonly UnitSpec Drum = new("Drum", "drum", UnitKind.Count);
    public static readonly UnitSpec Tin = new("Tin", "tin", UnitKind.Count);
    /// <summary>
    /// Can appears only in the Dairy profile.
    /// </summary>
    public static readonly UnitSpec Can = new("Can", "can", UnitKind.Count);
    /// <summary>
    /// Some display names add a native-script spelling in parentheses while the symbol stays plain
    /// ASCII, so matching on the symbol or the instance avoids the mixed-script text.
    /// </summary>
    public static readonly UnitSpec Hali = new("Hali (হালি)", "hali", UnitKind.Count);
    public static readonly UnitSpec Ream = new("Ream", "rm", UnitKind.Count);
    /// <summary>
    /// Cylinder and Jar serve only CrockeryPlastic, where Cylinder is also the default base.
    /// </summary>
    public static readonly UnitSpec Cylinder = new("Cylinder", "cyl", UnitKind.Count);
    public static readonly UnitSpec Jar = new("Jar", "jar", UnitKind.Count);
    public static readonly UnitSpec Copy = new("Copy", "copy", UnitKind.Count);
    /// <summary>
    /// Strip is the Pharmacy default base, with Piece from CountCore as its secondary.
    /// </summary>
    public static readonly UnitSpec Strip = new("Strip (পাতা)", "strip", UnitKind.Count);
    public static readonly UnitSpec Tube = new("Tube", "tube", UnitKind.Count);
    public static readonly UnitSpec Vial = new("Vial", "vial", UnitKind.Count);
    public static readonly UnitSpec Ampoule = new("Ampoule", "amp", UnitKind.Count);
    public static readonly UnitSpec Sachet = new("Sachet", "sach", UnitKind.Count);
    /// <summary>
    /// Plate is the default base for Restaurant and Catering; FastFood offers it but defaults to
    /// Piece.
    /// </summary>
    public static readonly UnitSpec Plate = new("Plate", "plate", UnitKind.Count);
    public static readonly UnitSpec Bowl = new("Bowl", "bowl", UnitKind.Count);
    public static readonly UnitSpec Cup = new("Cup", "cup", UnitKind.Count);
    /// <summary>
    /// Than is offered by Textile and Tailoring only.
    /// </summary>
    public static readonly UnitSpec Than = new("Than (থান)", "than", UnitKind.Count);

    // Weight
    public static readonly UnitSpec Kilogram = new("Kilogram", "kg", UnitKind.Weight);
    public static readonly UnitSpec Gram = new("Gram", "g", UnitKind.Weight);
    /// <summary>
    /// The field is named Ton but displays as Metric Ton; BuildingMaterials uses it as default
    /// base, with Kilogram as secondary.
    /// </summary>
    public static readonly UnitSpec Ton = new("Metric Ton", "ton", UnitKind.Weight);
    public static readonly UnitSpec Pound = new("Pound", "lb", UnitKind.Weight);
    /// <summary>
    /// Symbols need not abbreviate the English name: Maund uses mon, Yard uses goj, and Person uses
    /// pax.
    /// </summary>
    public static readonly UnitSpec Maund = new("Maund (মণ)", "mon", UnitKind.Weight);

    // Traditional Gold Units (Bengali System)
    public static readonly UnitSpec Vori = new("Vori (ভরি)", "vori", UnitKind.Weight);
    /// <summary>
    /// Jewellery defaults to Vori with Ana as secondary; Roti is offered there but is no default,
    /// and all three are Weight, like Gram.
    /// </summary>
    public static readonly UnitSpec Ana = new("Ana (আনা)", "ana", UnitKind.Weight);
    public static readonly UnitSpec Roti = new("Roti (রতি)", "roti", UnitKind.Weight);

    // Volume
    public static readonly UnitSpec Litre = new("Litre", "L", UnitKind.Volume);
    /// <summary>
    /// Millilitre is the secondary under a Litre base for both Dairy and FuelStation.
    /// </summary>
    public static readonly UnitSpec Millilitre = new("Millilitre", "ml", UnitKind.Volume);
    public static readonly UnitSpec Gallon = new("Gallon", "gal", UnitKind.Volume);
    /// <summary>
    /// Cubic Foot is of kind Volume, unlike Foot (Length) and Square Foot (Area), so filtering by
    /// kind separates these three.
    /// </summary>
    public static readonly UnitSpec CubicFoot = new("Cubic Foot (cft)", "cft", UnitKind.Volume);

    // Length
    public static readonly UnitSpec Meter = new("Meter", "m", UnitKind.Length);
    /// <summary>
    /// Centimeter is offered only by Textile.
    /// </summary>
    public static readonly UnitSpec Centimeter = new("Centimeter", "cm", UnitKind.Length);
    public static readonly UnitSpec Foot = new("Foot", "ft", UnitKind.Length);
    public static readonly UnitSpec Inch = new("Inch", "in", UnitKind.Length);
    public static readonly UnitSpec Yard = new("Yard (goj)", "goj", UnitKind.Length);
    /// <summary>
    /// Kilometer is offered only by Transport.
    /// </summary>
    public static readonly UnitSpec Kilometer = new("Kilometer", "km", UnitKind.Length);

    // Area
    public static readonly UnitSpec SquareFoot = new("Square Foot", "sft", UnitKind.Area);
    /// <summary>
    /// Square Meter is offered only by PrintingPress, next to Square Foot.
    /// </summary>
    public static readonly UnitSpec SquareMeter = new("Square Meter", "sqm", UnitKind.Area);

    // Time
    public static readonly UnitSpec Hour = new("Hour", "hr", UnitKind.Time);
    public static readonly UnitSpec Day = new("Day", "day", UnitKind.Time);
    /// <summary>
    /// Night is the default base for Hotel and Resort and is of kind Time, like Day and Hour, while
    /// Room is under Service.
    /// </summary>
    public static readonly UnitSpec Night = new("Night", "night", UnitKind.Time);
    /// <summary>
    /// Month is the default base for InternetProvider, Education and StudyPrepCenter.
    /// </summary>
    public static readonly UnitSpec Month = new("Month", "mo", UnitKind.Time);

    // Service
    public static readonly UnitSpec Service = new("Service", "svc", UnitKind.Service);
    public static readonly UnitSpec Session = new("Session", "sesn", UnitKind.Service);
    /// <summary>
    /// Person is of kind Service rather than Count, and it is the default base for Travel.
    /// </summary>
    public static readonly UnitSpec Person = new("Person", "pax", UnitKind.Service);
    /// <summary>
    /// Test is the Diagnostics default base; Clinic offers it alongside Session.
    /// </summary>
    public static readonly UnitSpec Test = new("Test", "test", UnitKind.Service);
    public static readonly UnitSpec Sample = new("Sample", "smpl", UnitKind.Service);
    public static readonly UnitSpec Trip = new("Trip", "trip", UnitKind.Service);
    public static readonly UnitSpec Seat = new("Seat", "seat", UnitKind.Service);
    public static readonly UnitSpec Room = new("Room", "room", UnitKind.Service);
    /// <summary>
    /// Transaction is the default base for MobileBanking, Microfinance and Cooperative, which share
    /// an identical unit list.
    /// </summary>
    public static readonly UnitSpec Transaction = new("Transaction", "txn", UnitKind.Service);
    /// <summary>
    /// Keep every unit declared above CountCore. Static field initializers run in textual order, so
    /// a unit moved below CountCore would still be null when CountCore's array is built, and that
    /// null would then reach every profile using CountCore.
    /// </summary>
    public static readonly UnitSpec Connection = new("Connection", "conn", UnitKind.Service);

    // ---- Shared atoms ------------------------------------------------

    /// <summary>The count family every countable business shares.</summary>
    private static readonly UnitSpec[] CountCore =
        [Piece, Dozen, Box, Carton, Case, Packet, Set];
}
