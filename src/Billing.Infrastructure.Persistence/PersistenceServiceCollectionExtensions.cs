using Billing.Application;
using Microsoft.Extensions.DependencyInjection;

namespace Billing.Infrastructure.Persistence;

public static class PersistenceServiceCollectionExtensions
{
    /// <summary>The database on the data folder in <paramref name="paths"/>, and its backup.</summary>
    public static IServiceCollection AddPersistence(this IServiceCollection services, AppPaths paths)
    {
        services.AddSingleton(paths);
        services.AddSingleton<IAppDbContextFactory, AppDbContextFactory>();
        services.AddSingleton<IBackupService, BackupService>();
        return services;
    }
}
