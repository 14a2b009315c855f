using BusinessPlatform.Application.Desktop;

namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// เคสคู่ซ้ำที่รอ User ตัดสิน
/// + เอกสารของคู่ซ้ำที่ Cloud ยังไม่ยกเลิก
/// </summary>
public sealed record DuplicateReview(
    Guid BusinessId,
    DateTimeOffset AtUtc,
    IReadOnlyList<DesktopMergeDuplicate> Pairs,
    IReadOnlyList<WaitingCancel>? Waiting = null);

/// <summary>เอกสารที่รอยกเลิกหลัง Cloud รวมคู่ซ้ำ</summary>
public sealed record WaitingCancel(
    string Table, Guid Id,
    string Number, string KeptNumber, string? Error = null);

/// <summary>ตัดสินคู่ซ้ำของ User: เก็บรายการ Cloud หรือ Desktop</summary>
public sealed record DuplicateDecision(
    string Table, Guid DeviceId, Guid CloudId, string Keep);

/// <summary>ผลการตัดสินคู่ซ้ำ</summary>
public sealed record ResolveOutcome(
    bool Ok,
    string? Error,
    MergeOutcome? Merge,
    IReadOnlyList<string> NotCancelled);

/// <summary>คำตอบจาก Cloud สำหรับ "ยกเลิกเอกสารที่เหลือ"</summary>
public sealed record CancelAnswer(
    bool Done, bool Missing = false, string? Error = null);
