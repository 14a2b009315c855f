/*
 * Chart-account CRUD, where create and update share the SaveAccount input and return the saved
 * AccountDto in a Result, while listing returns a plain list.
 */
using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Accounting;

public interface IAccountService
{
    Task<IReadOnlyList<AccountDto>> ListAsync(CancellationToken ct);

    Task<Result<AccountDto>> CreateAsync(SaveAccount input, CancellationToken ct);
    Task<Result<AccountDto>> UpdateAsync(Guid id, SaveAccount input, CancellationToken ct);
    Task<Result> DeleteAsync(Guid id, CancellationToken ct);
}
