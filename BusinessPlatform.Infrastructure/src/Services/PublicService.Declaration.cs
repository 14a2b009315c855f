namespace BusinessPlatform.Infrastructure.Services;

using BusinessPlatform.Application.Public;

public sealed partial class PublicService : IPublicService
{
}
