namespace BusinessPlatform.Domain.Jobs;

public enum JobStatus
{
    // Numbering starts at 1 — NO 0 member — so a column default 0 itself
    // reads as "not a member": invalid rows (raw SQL, seed mistakes, ...)
    // surface as loud deserialize errors instead of silently presenting as
    // real jobs. Never add a 0 member here.
    Open = 1, Billed = 2, Closed = 3, Cancelled = 4
}
