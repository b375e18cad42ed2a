/*
 * Registers the billing application services in the dependency-injection container, each as one
 * shared instance, together with the system clock.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Billing.Application;

public static class ApplicationServiceCollectionExtensions
{
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        // Services take TimeProvider as a dependency, and DashboardService reads today's local
        // date from it.
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<ProductService>();
        services.AddSingleton<CustomerService>();
        services.AddSingleton<SettingsService>();
        services.AddSingleton<InvoiceService>();
        services.AddSingleton<DashboardService>();
        return services;
    }
}
