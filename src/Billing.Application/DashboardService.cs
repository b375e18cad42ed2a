/*
 * Builds the dashboard summary in one call. It opens its own database context, runs several
 * read-only queries for today's time window and for open balances, then totals the results in
 * memory and adds the low-stock list from ProductService. Nothing is cached between calls.
 */
using Billing.Domain;
using Microsoft.EntityFrameworkCore;

namespace Billing.Application;

/// <summary>
/// Read-only aggregation that powers the Dashboard screen, so the UI never has to compose
/// multiple services itself.
/// </summary>
public sealed class DashboardService
{
    private readonly IAppDbContextFactory _dbFactory;
    private readonly TimeProvider _clock;
    private readonly ProductService _products;

    public DashboardService(IAppDbContextFactory dbFactory, TimeProvider clock, ProductService products)
    {
        _dbFactory = dbFactory;
        _clock = clock;
        _products = products;
    }

    public async Task<DashboardSummary> GetAsync(CancellationToken ct = default)
    {
        // Today's date comes from the local clock, not UTC, and is passed as both the start and
        // the end of the range.
        var today = _clock.GetLocalNow().DateTime.Date;
        var (fromUtc, toUtc) = InvoiceService.UtcRange(today, today);

        await using var db = _dbFactory.Create();

        // Both time filters are half-open, including from and excluding to, and cancelled invoices
        // are left out of the sales total and the bill count.
        var todayTotals = await db.Invoices.AsNoTracking()
            .Where(i => i.InvoiceDateUtc >= fromUtc && i.InvoiceDateUtc < toUtc && i.Status != InvoiceStatus.Cancelled)
            .Select(i => i.GrandTotal)
            .ToListAsync(ct);

        var paymentsToday = await db.Payments.AsNoTracking()
            .Where(p => p.DateUtc >= fromUtc && p.DateUtc < toUtc)
            .Select(p => new { p.Mode, p.Amount })
            .ToListAsync(ct);

        // Only unpaid and partly paid invoices count here; an invoice with GrandTotal 500 and
        // PaidAmount 200 adds 300 to receivables.
        var openBalances = await db.Invoices.AsNoTracking()
            .Where(i => i.Status == InvoiceStatus.Unpaid || i.Status == InvoiceStatus.PartiallyPaid)
            .Select(i => new { i.GrandTotal, i.PaidAmount })
            .ToListAsync(ct);

        var lowStockCount = await db.Products.AsNoTracking()
            .CountAsync(p => p.IsActive && p.TrackStock && p.CurrentStock <= p.ReorderLevel, ct);

        // Recent invoices have no status filter, so cancelled ones appear too, and Id breaks ties
        // between invoices with equal dates.
        var recent = await db.Invoices.AsNoTracking()
            .OrderByDescending(i => i.InvoiceDateUtc)
            .ThenByDescending(i => i.Id)
            .Take(10)
            .ToListAsync(ct);

        int invoicesToday = todayTotals.Count;
        decimal salesToday = todayTotals.Sum();
        decimal cashToday = paymentsToday.Where(p => p.Mode == PaymentMode.Cash).Sum(p => p.Amount);
        // Every payment mode other than Cash counts as digital.
        decimal digitalToday = paymentsToday.Where(p => p.Mode != PaymentMode.Cash).Sum(p => p.Amount);
        decimal outstandingTotal = openBalances.Sum(d => d.GrandTotal - d.PaidAmount);

        var lowStock = await _products.GetLowStockAsync(10, ct);

        return new DashboardSummary(
            TodaySales: salesToday,
            TodayBills: invoicesToday,
            TodayCash: cashToday,
            TodayDigital: digitalToday,
            Receivables: outstandingTotal,
            LowStockCount: lowStockCount,
            RecentInvoices: recent,
            LowStock: lowStock);
    }
}
