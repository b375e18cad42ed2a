/*
 * Tests billing through InvoiceService on a fresh App: numbering per financial year, stock
 * deduction and its ledger, payments and status, refusals that leave no trace, search filters and
 * cancellation. App.BillAsync prices every unit at 100, so a bill's quantities give its total
 * directly.
 */
using Billing.Application;
using Billing.Domain;

namespace Billing.Tests;

public sealed class InvoiceServiceTests
{
    [Fact]
    public async Task CreateAsync_numbers_per_financial_year_deducts_stock_and_stores_payments()
    {
        using var app = new App();
        // 12:00 UTC is 17:30 in India, still 31 March, so the bill falls in year 2025-26.
        app.Clock.Now = new(2026, 3, 31, 12, 0, 0, TimeSpan.Zero);
        var soap = await app.ProductAsync("Soap", 10);

        // 3 soap + 1 typed line = 400, paid in full, so the bill is Paid.
        var first = await app.BillAsync(null, 400, (soap.Id, 3), (null, 1));
        // 20:00 UTC on 31 March is already 1 April in India: a new year, numbered from 1 again.
        app.Clock.Now = new(2026, 3, 31, 20, 0, 0, TimeSpan.Zero);
        var second = await app.BillAsync(null, 100, (soap.Id, 1));

        Assert.Equal(["INV/2025-26/0001", "INV/2026-27/0001"], [first.Number, second.Number]);
        Assert.Equal(InvoiceStatus.Paid, first.Status);
        var stored = await app.Invoices.GetAsync(first.Id);
        Assert.Equal((400m, PaymentMode.Cash), (stored!.Payments.Single().Amount, stored.Payments[0].Mode));
        // Both bills have run: 10 − 3 − 1 leaves 6.
        Assert.Equal(6m, (await app.Products.SearchAsync("Soap"))[0].CurrentStock);
        // The ledger lists the newest entry first, so the last Sale entry is the first bill's.
        var sale = (await app.Products.GetStockLedgerAsync(soap.Id)).Last(m => m.Type == StockMovementType.Sale);
        // Its quantity is negative, its balance is 10 − 3, and it points back to the bill.
        Assert.Equal((-3m, 7m, first.Id), (sale.Quantity, sale.BalanceAfter, sale.ReferenceId));
    }

    /// <summary>
    /// Bills are for soap at 100 a unit. A bill with no customer must be paid in full, here 100 of
    /// 200. Payment may not exceed the total, here 300 on 200. Stock may not run short, here 11 of
    /// 10 fully paid.
    /// </summary>
    public static TheoryData<string, decimal, decimal, bool> Refusals => new()
    {
        { "walk-in part paid", 100, 2, false },
        { "over-payment", 300, 2, true },
        { "short stock", 1100, 11, true },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public async Task CreateAsync_refuses_a_bill_without_using_up_a_number_or_stock(string _, decimal paid, decimal qty, bool withCustomer)
    {
        using var app = new App();
        var soap = await app.ProductAsync("Soap", 10);
        var customer = await app.CustomerAsync("Ravi");

        await Assert.ThrowsAsync<BusinessRuleException>(() => app.BillAsync(withCustomer ? customer.Id : null, paid, (soap.Id, qty)));

        // The refused bill took no stock.
        Assert.Equal(10m, (await app.Products.SearchAsync("Soap"))[0].CurrentStock);
        // The next bill still gets sequence 0001, so the refused bill used up no number.
        Assert.EndsWith("/0001", (await app.BillAsync(null, 100, (soap.Id, 1))).Number);
    }

    [Fact]
    public async Task CreateAsync_sells_past_stock_when_AllowNegativeStock()
    {
        using var app = new App();
        await app.Get<SettingsService>().SaveSettingsAsync(new AppSettings { AllowNegativeStock = true });
        var soap = await app.ProductAsync("Soap", 2);

        await app.BillAsync(null, 500, (soap.Id, 5));

        // With the setting on, stock goes below zero: 2 − 5.
        Assert.Equal(-3m, (await app.Products.SearchAsync("Soap"))[0].CurrentStock);
    }

    [Fact]
    public async Task GetAsync_returns_lines_in_bill_order()
    {
        using var app = new App();
        var bill = await app.BillAsync(null, 300, (null, 1), (null, 1), (null, 1));

        var stored = await app.Invoices.GetAsync(bill.Id);

        Assert.Equal(["Item 1", "Item 2", "Item 3"], stored!.Lines.Select(l => l.ProductName));
    }

    /// <summary>
    /// Rows: the range 1–1 April finds today's two bills. 1–2 April with "Ravi" also finds the bill
    /// dated 2 April, so the end date covers that whole day, and "Ravi" matches the customer "Ravi
    /// Kumar". Paid finds only the walk-in bill. The expected names are sorted, because the search
    /// order is not tested.
    /// </summary>
    [Theory]
    [InlineData(1, 1, null, null, "ravi|walk")]
    [InlineData(1, 2, "Ravi", null, "old|ravi")]
    [InlineData(1, 2, null, InvoiceStatus.Paid, "walk")]
    public async Task SearchAsync_filters_by_date_text_and_status(int fromDay, int toDay, string? text,
        InvoiceStatus? status, string expected)
    {
        using var app = new App();
        var ravi = await app.CustomerAsync("Ravi Kumar");
        // Today + 1 day is 2 April, 16:00 local time.
        app.Clock.Now = TestClock.Today.AddDays(1);
        var old = await app.BillAsync(ravi.Id, 0, (null, 1));
        app.Clock.Now = TestClock.Today;
        var walk = await app.BillAsync(null, 100, (null, 1));
        var credit = await app.BillAsync(ravi.Id, 0, (null, 1));
        var names = new Dictionary<int, string> { [old.Id] = "old", [walk.Id] = "walk", [credit.Id] = "ravi" };

        var found = await app.Invoices.SearchAsync(
            new InvoiceFilter(new DateTime(2026, 4, fromDay), new DateTime(2026, 4, toDay), text, status));

        Assert.Equal(expected, string.Join("|", found.Select(i => names[i.Id]).Order()));
    }

    [Fact]
    public async Task AddPaymentAsync_settles_part_then_full_and_refuses_more_than_the_balance()
    {
        using var app = new App();
        var ravi = await app.CustomerAsync("Ravi");
        // An unpaid credit bill of 1000.
        var bill = await app.BillAsync(ravi.Id, 0, (null, 10));

        await app.Invoices.AddPaymentAsync(bill.Id, 400, PaymentMode.Upi, "ref");
        Assert.Equal((InvoiceStatus.PartiallyPaid, 400m), await StatusAsync());
        // 601 is one more than the 600 still owed.
        await Assert.ThrowsAsync<BusinessRuleException>(() => app.Invoices.AddPaymentAsync(bill.Id, 601, PaymentMode.Cash, null));
        await app.Invoices.AddPaymentAsync(bill.Id, 600, PaymentMode.Cash, null);
        Assert.Equal((InvoiceStatus.Paid, 1000m), await StatusAsync());

        // Reads the bill back and adds up its stored payments.
        async Task<(InvoiceStatus, decimal)> StatusAsync()
        {
            var i = await app.Invoices.GetAsync(bill.Id);
            return (i!.Status, i.Payments.Sum(p => p.Amount));
        }
    }

    [Fact]
    public async Task CancelAsync_returns_stock_once()
    {
        using var app = new App();
        var soap = await app.ProductAsync("Soap", 10);
        var bill = await app.BillAsync(null, 400, (soap.Id, 3), (soap.Id, 1));

        await app.Invoices.CancelAsync(bill.Id, " damaged ");

        Assert.Equal(InvoiceStatus.Cancelled, (await app.Invoices.GetAsync(bill.Id))!.Status);
        var ledger = await app.Products.GetStockLedgerAsync(soap.Id);
        // Stock was 10 − 4 = 6. Each bill line gets its own SaleCancelled entry, in line order: +3
        // brings it to 9, then +1 to 10.
        Assert.Equal([(3m, 9m), (1m, 10m)], ledger.Where(m => m.Type == StockMovementType.SaleCancelled)
            .OrderBy(m => m.Id).Select(m => (m.Quantity, m.BalanceAfter)));
        Assert.Equal(10m, (await app.Products.SearchAsync("Soap"))[0].CurrentStock);
        // A second cancel is refused, so stock is never returned twice.
        await Assert.ThrowsAsync<BusinessRuleException>(() => app.Invoices.CancelAsync(bill.Id, null));
    }
}
