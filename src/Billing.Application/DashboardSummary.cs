using Microsoft.EntityFrameworkCore;
using Billing.Domain;

namespace Billing.Application;

/// <summary>Aggregated metrics shown on the shell dashboard.</summary>
public sealed record DashboardSummary(
    decimal TodaySales,
    int TodayBills,
    decimal TodayCash,
    decimal TodayDigital,
    decimal Receivables,
    int LowStockCount,
    IReadOnlyList<Invoice> RecentInvoices,
    IReadOnlyList<Product> LowStock);
