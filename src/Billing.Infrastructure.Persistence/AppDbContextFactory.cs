using Billing.Application;
using Microsoft.EntityFrameworkCore;

namespace Billing.Infrastructure.Persistence;

/// <summary>A new context on the database file in <see cref="AppPaths"/> for each call.</summary>
public sealed class AppDbContextFactory(AppPaths paths) : IAppDbContextFactory
{
    private readonly DbContextOptions<AppDbContext> _options =
        new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={paths.DatabasePath}").Options;

    public IAppDbContext Create() => new AppDbContext(_options);
}
