using BusinessPlatform.Application.Catalog;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ProductService : IProductService
{
}
