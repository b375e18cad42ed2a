/*
 * Checks the dashboard's daily figures and low-stock list, and checks that a backup file opens as
 * a working copy of the database.
 */
using Billing.Application;
using Billing.Domain;
using Microsoft.Data.Sqlite;

namespace Billing.Tests;

public sealed class DashboardAndBackupTests
{
    [Fact]
    public async Task Dashboard_GetAsync_sums_today_splits_cash_and_digital_and_counts_low_stock()
    {
        using var app = new App();
        var ravi = await app.CustomerAsync("Ravi", opening: 1000);
        var soap = await app.ProductAsync("Soap", 4, reorder: 5);
        await app.ProductAsync("Oil", 1.5m, reorder: 2);
        // This bill is dated the day before, so it counts toward receivables but not toward
        // today's sales.
        app.Clock.Now = TestClock.Today.AddDays(-1);
        var yesterday = await app.BillAsync(ravi.Id, 0, (null, 5));
        app.Clock.Now = TestClock.Today;
        await app.BillAsync(null, 300, (soap.Id, 3));
        await app.BillAsync(ravi.Id, 0, (null, 2));
        var cancelled = await app.BillAsync(null, 100, (null, 1));
        await app.Invoices.CancelAsync(cancelled.Id, null);
        await app.Invoices.AddPaymentAsync(yesterday.Id, 150, PaymentMode.Upi, null);

        var s = await app.Get<DashboardService>().GetAsync();

        // Sales are today's two bills that were not cancelled: 300 for soap plus 200 for Ravi.
        // Cash is the two cash payments made today, 300 and 100. Digital is the 150 UPI paid today
        // on yesterday's bill. Receivables are the unpaid parts of bills, 350 + 200, without
        // Ravi's opening balance of 1000.
        Assert.Equal((500m, 2, 400m, 150m, 550m), (s.TodaySales, s.TodayBills, s.TodayCash, s.TodayDigital, s.Receivables));
        Assert.Equal(2, s.LowStockCount);
        // Soap is at 4 − 3 = 1 against a reorder level of 5, and Oil at 1.5 against 2. The lower
        // stock comes first.
        Assert.Equal(["Soap", "Oil"], s.LowStock.Select(p => p.Name));
    }

    [Fact]
    public async Task BackupAsync_writes_a_copy_that_opens_as_the_database()
    {
        using var app = new App();
        await app.ProductAsync("Soap", 4);
        var backups = app.Get<IBackupService>();

        var path = await backups.BackupAsync();

        // The file name uses local time: 10:30 UTC is 16:00 at UTC+5:30.
        Assert.Equal(Path.Combine(backups.DefaultBackupFolder, "billing-20260401-160000.db"), path);
        // With pooling off, closing this connection leaves nothing holding the copy open when the
        // temporary folder is deleted.
        await using var copy = new SqliteConnection($"Data Source={path};Mode=ReadOnly;Pooling=False");
        await copy.OpenAsync();
        var cmd = copy.CreateCommand();
        cmd.CommandText = "SELECT Name FROM Products";
        Assert.Equal("Soap", await cmd.ExecuteScalarAsync());
    }
}
