/*
 * Registers storage from one configuration section: the bound options, an object store picked once
 * at registration, the image processor and a scoped storage service.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BusinessPlatform.Storage;

public static class DependencyInjection
{
    public static IServiceCollection AddBusinessPlatformStorage(
        this IServiceCollection services,
        IConfiguration config,
        string sectionName = "Storage")
    {
        services.Configure<StorageOptions>(config.GetSection(sectionName));

        // R2 only when its account, bucket and key are configured; otherwise the local folder.
        var opts = config.GetSection(sectionName).Get<StorageOptions>() ?? new StorageOptions();
        // The secret access key takes no part in this check, and the store picked here holds for
        // the life of the container.
        if (opts.IsConfigured)
        {
            services.AddSingleton<IObjectStorage, R2ObjectStorage>();
        }
        else
        {
            services.AddSingleton<IObjectStorage, LocalObjectStorage>();
        }
        services.AddSingleton<IImageProcessor, SkiaImageProcessor>();
        services.AddScoped<IStorageService, StorageService>();
        return services;
    }
}
