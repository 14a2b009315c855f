using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Api.Approvals;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using Aegis.Security.Core.Abstractions;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Approvals;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Every action sits behind the "payments" feature gate. Actions marked AllowWithoutSubscription
/// stay reachable when the tenant has no subscription, so account picking and viewing a single
/// payment keep working.
/// </summary>
[ApiController]
[Route("api/payments")]
[RequiresFeature("payments")]
public sealed class PaymentsController : TenantControllerBase
{
    /// <summary>
    /// All business rules and persistence live in the payment service. This controller only maps
    /// results to HTTP responses and applies the permission and approval attributes.
    /// </summary>
    private readonly IPaymentService _payments;
    private readonly IPermissionEvaluator _permissions;
    private readonly ICurrentUser _user;
    private readonly IBranchAccess _branch;

    /// <summary>
    /// The permission evaluator, current user and branch access are used only by Accounts, to
    /// decide whether balances are shown.
    /// </summary>
    public PaymentsController(IPaymentService payments, IPermissionEvaluator permissions, ICurrentUser user, IBranchAccess branch)
    {
        _payments = payments;
        _permissions = permissions;
        _user = user;
        _branch = branch;
    }

    // منفذو الدفع يختارون الحساب عند تسجيل الدفعة حتى بلا تفاصيل تخص
    // العرض بالكامل — تصل الأسماء لمن يملك صلاحية الدفع، وإلا تعذّر
    // عليهم تسجيل أي دفعة.
    [AllowWithoutSubscription]
    [HttpGet("accounts")]
    public async Task<IActionResult> Accounts(CancellationToken ct)
    {
        // The full list, with balances, is always loaded first. Each branch below only decides
        // whether CurrentBalance survives, so every caller receives the same set of accounts.
        var accounts = await _payments.ListAccountsAsync(ct);
        var effective = await _permissions.GetEffectiveStringsAsync(_user.UserId, ct);
        // Either permission returns balances unchanged. The strings are matched exactly, so
        // renaming a permission key silently moves users into the branch check or the
        // balance-stripped list below.
        if (effective.Contains("Payment.List") || effective.Contains("Accounting.ViewAccounts"))
            return Ok(accounts);
        // بائع فان لا يملك صلاحية Accounting.ViewAccounts إطلاقًا، ومع ذلك
        // يحتاج هذه القائمة لاختيار الحساب عند تحصيل المسوّدات (يقيّد الخادم
        // الاختيار بعد ذلك)، لذلك تُضاف الاستثناء هكذا بدل فتح الصلاحية عالميًا
        if ((await _branch.GetAsync(ct)).IsVanSeller) return Ok(accounts);
        // من لا يملك أيًّا من الصلاحيتين يرى الحسابات لاختيار الحساب
        // دون الرصيد
        return Ok(accounts.Select(a => a with { CurrentBalance = null }).ToList());
    }

    /// <summary>
    /// Create, update and adjust return the service result. Delete and transfer return 204 with no
    /// body.
    /// </summary>
    [HttpPost("accounts")]
    public async Task<IActionResult> CreateAccount([FromBody] SaveFinancialAccount input, CancellationToken ct)
        => (await _payments.CreateAccountAsync(input, ct)).ToOk();

    /// <summary>
    /// The route only matches a GUID id, so malformed ids get 404 before reaching the service.
    /// </summary>
    [HttpPut("accounts/{id:guid}")]
    public async Task<IActionResult> UpdateAccount(Guid id, [FromBody] SaveFinancialAccount input, CancellationToken ct)
        => (await _payments.UpdateAccountAsync(id, input, ct)).ToOk();

    [HttpDelete("accounts/{id:guid}")]
    public async Task<IActionResult> DeleteAccount(Guid id, CancellationToken ct)
        => (await _payments.DeleteAccountAsync(id, ct)).ToNoContent();

    // تسوية رصيد حساب.
    // موافقة المالك قبل التسوية: تالٍ لإثبات الهوية
    // وقبل وصول الخدمة؛ التسوية عملية يدوية مباشرة
    [HttpPost("accounts/adjust")]
    [OwnerApproval(ApprovalKind.AccountBalanceAdjustment)]
    public async Task<IActionResult> AdjustBalance([FromBody] AdjustBalanceInput input, CancellationToken ct)
        => (await _payments.AdjustBalanceAsync(input, ct)).ToOk();

    // تحويل بين حسابين: سحب المصدر وإيداع الوجهة دفعة واحدة
    [HttpPost("accounts/transfer")]
    public async Task<IActionResult> Transfer([FromBody] TransferMoneyInput input, CancellationToken ct)
        => (await _payments.TransferAsync(input, ct)).ToNoContent();

    // المستندات المفتوحة لطرف واتجاه — لا تكتب شيئًا ولا تُرحّل، تقرأ
    // الأرصدة من الخادم فقط.
    [HttpGet("open-documents")]
    public async Task<IActionResult> OpenDocuments([FromQuery] Guid partyId, [FromQuery] PaymentDirection direction, CancellationToken ct)
    {
        // The direction decides which side's open documents come back for the same party. Nothing
        // is written, so this call can be repeated freely.
        var result = await _payments.OpenDocumentsAsync(partyId, direction, ct);
        return Ok(result);
    }

    [HttpGet]
    public async Task<IActionResult> List([FromQuery] int page = 1, [FromQuery] int pageSize = 25, [FromQuery] PaymentDirection? direction = null, [FromQuery] string? search = null, [FromQuery] string? sort = null, [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
    {
        // Status is not passed here, so the payment list cannot be filtered by status. The named
        // arguments fill sort and the date range while status stays at its default.
        var result = await _payments.ListAsync(new PageRequest(page, pageSize, search, Sort: sort, From: from, To: to), direction, ct);
        return Ok(result);
    }

    // سجل الشيكات التي صنعتها الدفعات
    [HttpGet("cheques")]
    public async Task<IActionResult> Cheques([FromQuery] int page = 1, [FromQuery] int pageSize = 25, [FromQuery] string? status = null, [FromQuery] Guid? partyId = null, [FromQuery] string? search = null, [FromQuery] string? sort = null, [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
    {
        // These are positional arguments, and their order must match the PageRequest constructor:
        // status goes fourth, then sort, from and to. Swapping status and sort compiles silently
        // because both are strings.
        var result = await _payments.ListChequesAsync(new PageRequest(page, pageSize, search, status, sort, from, to), partyId, ct);
        return Ok(result);
    }

    // متأخرات الواردات ومستحقاتها — ما سلّمه الزبون ولم يقبضه بعد
    [HttpGet("cheques/due")]
    public async Task<IActionResult> ChequesDue(CancellationToken ct)
        => Ok(await _payments.ChequesDueAsync(ct));

    // تسوية فروق التقريب في المشتريات بالعملة الأجنبية
    [HttpPost("settle-foreign-rounding")]
    public async Task<IActionResult> SettleForeignRounding([FromBody] SettleForeignRounding input, CancellationToken ct)
        => (await _payments.SettleForeignRoundingAsync(input, ct)).ToOk();

    // «صرف» الشيك البنكي
    [HttpPost("{id:guid}/cheque/clear")]
    public async Task<IActionResult> ClearCheque(Guid id, [FromBody] ClearCheque? input, CancellationToken ct = default)
        => (await _payments.ClearChequeAsync(id, input ?? new ClearCheque(), ct)).ToOk();

    // رجوع الشيك — يسترجع المبلغ (وكلفة الارتجاع إن أُرفقت) ويضع
    // الشيك راجعًا
    [HttpPost("{id:guid}/cheque/bounce")]
    [RefuseWhenApprovalNeeded(ApprovalKind.ChequeBounce)]
    public async Task<IActionResult> BounceCheque(Guid id, [FromBody] BounceCheque? input, CancellationToken ct = default)
        => (await _payments.BounceChequeAsync(id, input ?? new BounceCheque(), ct)).ToOk();

    // التراجع عن كلفة رجوع الشيك
    [HttpPost("{id:guid}/cheque/bounce-charge/undo")]
    [RefuseWhenApprovalNeeded(ApprovalKind.ChequeBounce)]
    public async Task<IActionResult> UndoBounceCharge(Guid id, CancellationToken ct = default)
        => (await _payments.UndoBounceChargeAsync(id, ct)).ToOk();

    /// <summary>
    /// Read-only totals, with no approval or extra permission beyond the controller's defaults.
    /// </summary>
    [HttpGet("summary")]
    public async Task<IActionResult> Summary(CancellationToken ct)
        => Ok(await _payments.SummaryAsync(ct));

    /// <summary>
    /// Reachable without a subscription, like the account list, so an existing payment can still be
    /// opened.
    /// </summary>
    [AllowWithoutSubscription]
    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct)
        => (await _payments.GetAsync(id, ct)).ToOk();

    /// <summary>
    /// A plain create needs no owner approval. Only cancelling and correcting an existing payment
    /// are gated by approval attributes.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreatePayment input, CancellationToken ct)
        => (await _payments.CreateAsync(input, ct)).ToOk();

    // إلغاء دفعة
    [HttpPost("{id:guid}/cancel")]
    [OwnerApproval(ApprovalKind.PaymentCorrection)]
    public async Task<IActionResult> Cancel(Guid id, [FromBody] CancelDocument? input, CancellationToken ct = default)
        => (await _payments.CancelAsync(id, input ?? new CancelDocument(), ct)).ToNoContent();

    // تصحيح دفعة
    [HttpPost("{id:guid}/correct")]
    [AlsoRequires("Payment.Create")]
    [OwnerApproval(ApprovalKind.PaymentNumberCorrection)]
    public async Task<IActionResult> Correct(Guid id, [FromBody] CorrectPayment input, CancellationToken ct = default)
        => (await _payments.CorrectAsync(id, input, ct)).ToOk();

    // تصحيح قيمي لدفعة مثبتة: سند إشعار عكسي + سند كامل جديد
    // ببيانات مصحّحة — لا تعديل بأثر رجعي
    // نفس حقّ إنشاء الدفعة
    [HttpPost("{id:guid}/correct-money")]
    [AlsoRequires("Payment.Create")]
    [OwnerApproval(ApprovalKind.PaymentMoneyCorrection)]
    public async Task<IActionResult> CorrectMoney(Guid id, [FromBody] CorrectMoneyMovement input, CancellationToken ct = default)
        => (await _payments.CorrectMoneyAsync(id, input, ct)).ToOk();
}
