using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services.Sales;
using BusinessPlatform.Sms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SalesService : ISalesService
{
}
