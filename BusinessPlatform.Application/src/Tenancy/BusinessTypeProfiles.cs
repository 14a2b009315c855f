using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Tenancy;

/// <summary>
/// The capability profile each business type starts with, and whether it
/// opens on the quick-sell flow. Types not listed get no capabilities.
/// </summary>
public static class BusinessTypeProfiles
{
    /// <summary>
    /// Maps a business type to its starting capability set and whether it opens on quick-sell; the
    /// flags combine with bitwise OR, so a profile can carry several. Any type without an arm,
    /// including values added to the enum later, falls to the discard arm and gets None with
    /// quick-sell off, so a new type starts with no capabilities until it is listed here. Several
    /// arms share a profile through "or" patterns; splitting one type out means moving it to its
    /// own arm, since switch arms are tried in order and the first match wins. Grocery and Butcher
    /// carry identical sets, and Minimarket differs from them only by opening on quick-sell. The
    /// quick-sell flag is the second constructor argument: true for the counter and food-service
    /// types such as Bakery, Restaurant, Cafe, Juice, Pastry, Dairy, Hardware, SinglePhoneShop and
    /// ReadyMealsKitchen, false elsewhere. Fashion and Bookshop are listed explicitly with None, which
    /// gives the same result as the fallback.
    /// </summary>
    public static BusinessTypeProfile Resolve(BusinessType type) => type switch
    {
        BusinessType.Grocery
            => new BusinessTypeProfile(BusinessCapabilities.Expiry | BusinessCapabilities.Batches | BusinessCapabilities.FreshNotes, false),
        BusinessType.Pharmacy
            => new BusinessTypeProfile(BusinessCapabilities.Expiry | BusinessCapabilities.Batches | BusinessCapabilities.Prescriptions, false),
        BusinessType.HomeAppliances
            => new BusinessTypeProfile(BusinessCapabilities.Serials, false),
        BusinessType.SinglePhoneShop
            => new BusinessTypeProfile(BusinessCapabilities.Serials | BusinessCapabilities.ModelCatalog, true),
        BusinessType.Bakery
            => new BusinessTypeProfile(BusinessCapabilities.FreshNotes, true),
        BusinessType.Optical
            => new BusinessTypeProfile(BusinessCapabilities.Batches | BusinessCapabilities.Serials | BusinessCapabilities.NamedClients
                                       | BusinessCapabilities.ServiceJobs, false),
        BusinessType.Restaurant
            => new BusinessTypeProfile(BusinessCapabilities.DiningTables | BusinessCapabilities.KitchenDisplay, true),
        BusinessType.Butcher
            => new BusinessTypeProfile(BusinessCapabilities.Expiry | BusinessCapabilities.Batches | BusinessCapabilities.FreshNotes, false),
        BusinessType.Fishmonger
            => new BusinessTypeProfile(BusinessCapabilities.FreshNotes, false),
        BusinessType.MaternalChildren
            => new BusinessTypeProfile(BusinessCapabilities.Expiry | BusinessCapabilities.Batches | BusinessCapabilities.Serials, false),
        BusinessType.Juice
            => new BusinessTypeProfile(BusinessCapabilities.FreshNotes, true),
        BusinessType.Cosmetics
            => new BusinessTypeProfile(BusinessCapabilities.Expiry | BusinessCapabilities.Serials, false),
        BusinessType.Fashion
            => new BusinessTypeProfile(BusinessCapabilities.None, false),
        BusinessType.Hardware
            => new BusinessTypeProfile(BusinessCapabilities.Serials, true),
        BusinessType.Clinic
            => new BusinessTypeProfile(BusinessCapabilities.Batches | BusinessCapabilities.Serials | BusinessCapabilities.FreshNotes
                                       | BusinessCapabilities.NamedClients | BusinessCapabilities.ServiceJobs, false),
        BusinessType.Veterinary
            => new BusinessTypeProfile(BusinessCapabilities.Batches | BusinessCapabilities.Serials | BusinessCapabilities.NamedClients
                                       | BusinessCapabilities.ServiceJobs, false),
        BusinessType.Salon or BusinessType.Barbershop
            => new BusinessTypeProfile(BusinessCapabilities.ErpAppointments, false),
        BusinessType.Tailoring or BusinessType.Laundry
            or BusinessType.CarWashing or BusinessType.PrintingPress
            => new BusinessTypeProfile(BusinessCapabilities.NamedClients | BusinessCapabilities.ServiceJobs, false),
        BusinessType.DrivingSchool or BusinessType.BodyArt
            => new BusinessTypeProfile(BusinessCapabilities.ErpAppointments, false),
        BusinessType.Garage
            => new BusinessTypeProfile(BusinessCapabilities.Vehicles, false),
        BusinessType.Realtor
            => new BusinessTypeProfile(BusinessCapabilities.Rentals, false),
        BusinessType.Gym
            => new BusinessTypeProfile(BusinessCapabilities.Memberships, false),
        BusinessType.Bookshop
            => new BusinessTypeProfile(BusinessCapabilities.None, false),
        BusinessType.Computers
            => new BusinessTypeProfile(BusinessCapabilities.Serials, false),
        BusinessType.PhoneService
            => new BusinessTypeProfile(BusinessCapabilities.Serials | BusinessCapabilities.NamedClients | BusinessCapabilities.ServiceJobs, false),
        BusinessType.Electronics
            => new BusinessTypeProfile(BusinessCapabilities.Serials | BusinessCapabilities.ModelCatalog, false),
        BusinessType.PhotoStudio
            => new BusinessTypeProfile(BusinessCapabilities.NamedClients | BusinessCapabilities.ServiceJobs, false),
        BusinessType.HypermarketSupercenter
            => new BusinessTypeProfile(BusinessCapabilities.Expiry | BusinessCapabilities.Batches | BusinessCapabilities.Serials
                                       | BusinessCapabilities.FreshNotes, false),
        BusinessType.Fabrication
            => new BusinessTypeProfile(BusinessCapabilities.NamedClients | BusinessCapabilities.ServiceJobs, false),
        BusinessType.ReadyMealsKitchen
            => new BusinessTypeProfile(BusinessCapabilities.DiningTables, true),
        BusinessType.Cafe
            => new BusinessTypeProfile(BusinessCapabilities.DiningTables | BusinessCapabilities.KitchenDisplay, true),
        BusinessType.Jewellery
            => new BusinessTypeProfile(BusinessCapabilities.Serials, false),
        BusinessType.CourierLastMile
            => new BusinessTypeProfile(BusinessCapabilities.CourierDispatch, false),
        BusinessType.ProfessionalServices
            => new BusinessTypeProfile(BusinessCapabilities.NamedClients, false),
        BusinessType.TruckingTransport or BusinessType.PreneedContractor
            => new BusinessTypeProfile(BusinessCapabilities.NamedClients | BusinessCapabilities.ServiceJobs, false),
        BusinessType.FlowerShop
            => new BusinessTypeProfile(BusinessCapabilities.NamedClients | BusinessCapabilities.ServiceJobs, false),
        BusinessType.MotorcycleAgency
            => new BusinessTypeProfile(BusinessCapabilities.Serials | BusinessCapabilities.ModelCatalog, false),
        BusinessType.Picklery or BusinessType.Nuts
            => new BusinessTypeProfile(BusinessCapabilities.FreshNotes, false),
        BusinessType.DatesSpices
            => new BusinessTypeProfile(BusinessCapabilities.Expiry | BusinessCapabilities.Batches | BusinessCapabilities.FreshNotes
                                       | BusinessCapabilities.NamedClients | BusinessCapabilities.ServiceJobs, false),
        BusinessType.KitchenWorkshop
            => new BusinessTypeProfile(BusinessCapabilities.NamedClients | BusinessCapabilities.ServiceJobs, false),
        BusinessType.ApplianceRepair
            => new BusinessTypeProfile(BusinessCapabilities.Serials | BusinessCapabilities.NamedClients | BusinessCapabilities.ServiceJobs, false),
        BusinessType.BotanicalHerbs
            => new BusinessTypeProfile(BusinessCapabilities.FreshNotes, false),
        BusinessType.Minimarket
            => new BusinessTypeProfile(BusinessCapabilities.Expiry | BusinessCapabilities.Batches | BusinessCapabilities.FreshNotes, true),
        BusinessType.Catering
            => new BusinessTypeProfile(BusinessCapabilities.FreshNotes | BusinessCapabilities.NamedClients, false),
        BusinessType.Pastry
            => new BusinessTypeProfile(BusinessCapabilities.FreshNotes | BusinessCapabilities.DiningTables, true),
        BusinessType.Wholesale
            => new BusinessTypeProfile(BusinessCapabilities.NamedClients, false),
        BusinessType.CarRental
            => new BusinessTypeProfile(BusinessCapabilities.ModelCatalog | BusinessCapabilities.Vehicles | BusinessCapabilities.Rentals, false),
        BusinessType.Dental
            => new BusinessTypeProfile(BusinessCapabilities.Batches | BusinessCapabilities.Serials | BusinessCapabilities.FreshNotes
                                       | BusinessCapabilities.NamedClients | BusinessCapabilities.ServiceJobs, false),
        BusinessType.Spa
            => new BusinessTypeProfile(BusinessCapabilities.NamedClients | BusinessCapabilities.ErpAppointments, false),
        BusinessType.Laboratory
            => new BusinessTypeProfile(BusinessCapabilities.Serials | BusinessCapabilities.FreshNotes | BusinessCapabilities.NamedClients
                                       | BusinessCapabilities.ServiceJobs, false),
        BusinessType.Dairy
            => new BusinessTypeProfile(BusinessCapabilities.Expiry | BusinessCapabilities.FreshNotes, true),
        _ => new BusinessTypeProfile(BusinessCapabilities.None, false),
    };
}
