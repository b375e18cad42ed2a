using Billing.Application;
using Billing.Domain;
using Billing.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Billing.Tests;

/// <summary>A clock the test sets; local time is India's (UTC+5:30).</summary>
public sealed class TestClock : TimeProvider
{
    /// <summary>
    /// 16:00 on 1 April 2026 in India. Date ranges are turned into UTC with the machine's zone, so
    /// the hour is one that falls on the same date from UTC-10 to UTC+13.
    /// </summary>
    public static readonly DateTimeOffset Today = new(2026, 4, 1, 10, 30, 0, TimeSpan.Zero);

    public DateTimeOffset Now { get; set; } = Today;
    public override DateTimeOffset GetUtcNow() => Now;
    public override TimeZoneInfo LocalTimeZone { get; } =
        TimeZoneInfo.CreateCustomTimeZone("IST", TimeSpan.FromMinutes(330), "IST", "IST");
}

/// <summary>The program's registration on a temporary data folder, with a fresh database.</summary>
public sealed class App : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "billing-test-" + Guid.NewGuid().ToString("N"));
    private readonly ServiceProvider _provider;
    public TestClock Clock { get; } = new();

    public App()
    {
        _provider = new ServiceCollection().AddApplication().AddPersistence(new AppPaths(_dir))
            .AddSingleton<TimeProvider>(Clock).BuildServiceProvider();
        using var db = Get<IAppDbContextFactory>().Create();
        db.Database.EnsureCreated();
    }

    public T Get<T>() where T : notnull => _provider.GetRequiredService<T>();
    public InvoiceService Invoices => Get<InvoiceService>();
    public ProductService Products => Get<ProductService>();

    public Task<Product> ProductAsync(string name, decimal stock, decimal reorder = 0, bool track = true,
        string? code = null, string? barcode = null, bool active = true) =>
        Products.SaveAsync(new Product
        {
            Name = name, Sku = code, Barcode = barcode, SalePrice = 100, ReorderLevel = reorder,
            TrackStock = track, IsActive = active,
        }, null, stock);

    public Task<Customer> CustomerAsync(string name, string? phone = null, decimal opening = 0) =>
        Get<CustomerService>().SaveAsync(new Customer { Name = name, Phone = phone, OpeningBalance = opening });

    /// <summary>A bill at 100 a unit, no tax or discount; a null product is a typed line.</summary>
    public Task<Invoice> BillAsync(int? customerId, decimal paid, params (int? ProductId, decimal Qty)[] lines) =>
        Invoices.CreateAsync(new CreateInvoiceRequest(customerId, "", null,
            lines.Select((l, i) => new BillLineRequest(l.ProductId, "Item " + (i + 1), null, "PCS", l.Qty, 100, 0, 0, false))
                .ToList(),
            0, paid > 0 ? [new PaymentRequest(PaymentMode.Cash, paid)] : []));

    public void Dispose()
    {
        _provider.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }
}
