/*
 * Bit flags for the features a business has. Each member from TracksBatch to CourierDispatch uses
 * its own bit, so several combine in one int; for example, TracksBatch | TracksExpiry is 3.
 */
namespace BusinessPlatform.Domain.Enums;

using System;

[Flags]
public enum BusinessCapabilities
{
    None              = 0,
    TracksBatch       = 1 << 0,
    TracksExpiry      = 1 << 1,
    TracksVariants    = 1 << 2,
    TracksSerials     = 1 << 3,
    WeightBased       = 1 << 4,
    MultiWarehouse    = 1 << 5,
    Services          = 1 << 6,
    Appointments      = 1 << 7,
    AgentBanking      = 1 << 8,
    MobileRecharge    = 1 << 9,
    BillCollection    = 1 << 10,
    Booking           = 1 << 11,
    MedicineCatalog   = 1 << 12,
    ReturnableContainers = 1 << 13,
    VanSales          = 1 << 14,
    NamedClients      = 1 << 15,
    FreshNotes        = 1 << 16,
    ServiceJobs       = 1 << 17,
    ModelCatalog      = 1 << 18,
    DiningTables      = 1 << 19,
    KitchenDisplay    = 1 << 20,
    ErpAppointments   = 1 << 21,
    Vehicles          = 1 << 22,
    Rentals           = 1 << 23,
    Prescriptions     = 1 << 24,
    Memberships       = 1 << 25,
    /// <summary>
    /// Bit 26 is the highest bit in use, which leaves bits 27 to 31 of the int base type free.
    /// </summary>
    CourierDispatch   = 1 << 26,

    /// <summary>The names the business-type profiles use for the tracking flags.</summary>
    Expiry            = TracksExpiry,
    /// <summary>
    /// The aliases reuse existing bits, so Batches equals TracksBatch and either name tests the
    /// same flag.
    /// </summary>
    Batches           = TracksBatch,
    Serials           = TracksSerials
}
