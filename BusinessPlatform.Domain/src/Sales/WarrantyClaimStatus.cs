namespace BusinessPlatform.Domain.Sales;

// Received = accepted from customer; SentToVendor = pending brand service;
// BackFromVendor = repaired unit back at shop; Delivered = resolved to
// customer (terminal); Rejected = refused, unit returned untouched.
public enum WarrantyClaimStatus
{
    Received = 0,
    SentToVendor = 1,
    BackFromVendor = 2,
    Delivered = 3,
    /// <summary>
    /// Rejected is 9, not 4, and together with Delivered it is one of the two ways a claim ends.
    /// </summary>
    Rejected = 9
}
