// Api/Controllers/ExpensesController.cs — CashBook /api/cashbook. Cashbooks are per tenant; use this only with a
// business tenant selected. Money in, out and internal transfers (kind), the classification library for each side
// (CashbookCategory) and the company's recurring charges.

using System;
using System.Threading;
using System.Threading.Tasks;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Each action hands its arguments to one of the two services. List and summary reads are returned
/// with Ok as they come. Single-item reads and all writes pass the service result through
/// ApiResults.ToOk or ApiResults.ToNoContent, which turns it into the HTTP response.
/// </summary>
[ApiController]
[Route("api/cashbook")]
public sealed class ExpensesController : TenantControllerBase
{
    /// <summary>
    /// Backs the category and entry endpoints: listing, totals, create, cancel and correct.
    /// </summary>
    private readonly IExpenseService _expenses;
    /// <summary>
    /// Backs only the recurring-charge endpoints: list, create, update, delete, record and skip.
    /// </summary>
    private readonly IRecurringExpenseService _recurring;

    public ExpensesController(IExpenseService expenses, IRecurringExpenseService recurring)
    {
        _expenses = expenses;
        _recurring = recurring;
    }

    // Classification library (cash-in / cash-out / transfer)
    [HttpGet("categories")]
    public async Task<IActionResult> Categories([FromQuery] CashbookKind? kind = null, CancellationToken ct = default) =>
        Ok(await _expenses.ListCategoriesAsync(kind, ct));

    /// <summary>
    /// Body for creating a category; Kind fixes which side (in, out or transfer) the category
    /// belongs to, and the update body has no Kind.
    /// </summary>
    public sealed record CreateCashbookCategory(string Name, CashbookKind Kind);

    [HttpPost("categories")]
    public async Task<IActionResult> CreateCategory([FromBody] CreateCashbookCategory input, CancellationToken ct) =>
        ApiResults.ToOk(await _expenses.CreateCategoryAsync(input.Name, input.Kind, ct));

    /// <summary>
    /// IsActive defaults to true, so deactivating a category through this record takes an explicit
    /// false.
    /// </summary>
    public sealed record UpdateCashbookCategory(string Name, bool IsActive = true);

    /// <summary>
    /// The :guid constraint means an id that is not a GUID never matches this route.
    /// </summary>
    [HttpPut("categories/{id:guid}")]
    public async Task<IActionResult> UpdateCategory(Guid id, [FromBody] UpdateCashbookCategory input, CancellationToken ct) =>
        ApiResults.ToOk(await _expenses.UpdateCategoryAsync(id, input.Name, input.IsActive, ct));

    /// <summary>
    /// On success the response carries no body, unlike the category update, which returns the
    /// service result through ToOk.
    /// </summary>
    [HttpDelete("categories/{id:guid}")]
    public async Task<IActionResult> DeleteCategory(Guid id, CancellationToken ct) =>
        ApiResults.ToNoContent(await _expenses.DeleteCategoryAsync(id, ct));

    // Entries
    [HttpGet("entries")]
    public async Task<IActionResult> Entries([FromQuery] int page = 1, [FromQuery] int pageSize = 25,
        [FromQuery] CashbookKind? kind = null, [FromQuery] string? search = null, [FromQuery] string? sort = null,
        [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default) =>
        Ok(await _expenses.ListAsync(new PageRequest(page, pageSize, search, null, sort, from, to), kind, ct));

    // Headline totals for the cashbook page, optionally limited to one kind.
    [HttpGet("entries/summary")]
    public async Task<IActionResult> EntriesSummary([FromQuery] CashbookKind? kind = null, CancellationToken ct = default) =>
        Ok(await _expenses.SummaryAsync(kind, ct));

    /// <summary>
    /// Goes through ApiResults.ToOk rather than Ok, so the helper decides the response for whatever
    /// the service reports about this id.
    /// </summary>
    [HttpGet("entries/{id:guid}")]
    public async Task<IActionResult> Entry(Guid id, CancellationToken ct) =>
        ApiResults.ToOk(await _expenses.GetAsync(id, ct));

    /// <summary>
    /// The whole CreateCashbookEntry body goes to the service unchanged.
    /// </summary>
    [HttpPost("entries")]
    public async Task<IActionResult> CreateEntry([FromBody] CreateCashbookEntry input, CancellationToken ct) =>
        ApiResults.ToOk(await _expenses.CreateAsync(input, ct));

    /// <summary>
    /// The body is optional; with no body the reason passed to the service is null.
    /// </summary>
    [HttpPost("entries/{id:guid}/cancel")]
    public async Task<IActionResult> CancelEntry(Guid id, [FromBody] CancelDocument? input, CancellationToken ct) =>
        ApiResults.ToOk(await _expenses.CancelAsync(id, input?.Reason, ct));

    /// <summary>
    /// AlsoRequires adds the Expense.Create permission on top of what this action otherwise needs,
    /// since a correction also creates an entry.
    /// </summary>
    [HttpPost("entries/{id:guid}/correct")]
    [AlsoRequires("Expense.Create")]
    public async Task<IActionResult> CorrectEntry(Guid id, [FromBody] CorrectCashbookEntry input, CancellationToken ct)
    {
        // The id names the entry being corrected; the replacement values come from the body.
        return ApiResults.ToOk(await _expenses.CorrectAsync(id, input, ct));
    }

    // Recurring / fixed charges
    [HttpGet("recurring")]
    public async Task<IActionResult> Recurring(CancellationToken ct) =>
        Ok(await _recurring.ListAsync(ct));

    /// <summary>
    /// Create and update share one body type, SaveRecurringExpense; update differs only by taking
    /// the id from the route.
    /// </summary>
    [HttpPost("recurring")]
    public async Task<IActionResult> CreateRecurring([FromBody] SaveRecurringExpense input, CancellationToken ct) =>
        ApiResults.ToOk(await _recurring.CreateAsync(input, ct));

    [HttpPut("recurring/{id:guid}")]
    public async Task<IActionResult> UpdateRecurring(Guid id, [FromBody] SaveRecurringExpense input, CancellationToken ct) =>
        ApiResults.ToOk(await _recurring.UpdateAsync(id, input, ct));

    /// <summary>
    /// Deletes the recurring definition and returns no content on success.
    /// </summary>
    [HttpDelete("recurring/{id:guid}")]
    public async Task<IActionResult> DeleteRecurring(Guid id, CancellationToken ct) =>
        ApiResults.ToNoContent(await _recurring.DeleteAsync(id, ct));

    /// <summary>
    /// Books an occurrence of the recurring charge using the values in RecordRecurringExpense.
    /// </summary>
    [HttpPost("recurring/{id:guid}/record")]
    public async Task<IActionResult> RecordRecurring(Guid id, [FromBody] RecordRecurringExpense input, CancellationToken ct) =>
        ApiResults.ToOk(await _recurring.RecordAsync(id, input, ct));

    /// <summary>
    /// Takes no body: only the id of the recurring charge goes to the service.
    /// </summary>
    [HttpPost("recurring/{id:guid}/skip")]
    public async Task<IActionResult> SkipRecurring(Guid id, CancellationToken ct) =>
        ApiResults.ToOk(await _recurring.SkipAsync(id, ct));
}
