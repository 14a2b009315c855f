using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Security;
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Domain.Hr;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PayrollService : IPayrollService
{
}
