using Billing.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Billing.Application;

/// <summary>
/// The slice of the database context the application layer uses.
/// </summary>
public interface IAppDbContext : IDisposable, IAsyncDisposable
{
    DbSet<BusinessProfile> BusinessProfiles { get; }
    DbSet<AppSettings> AppSettings { get; }
    DbSet<Category> Categories { get; }
    DbSet<Product> Products { get; }
    DbSet<Customer> Customers { get; }
    DbSet<Invoice> Invoices { get; }
    DbSet<InvoiceLine> InvoiceLines { get; }
    DbSet<Payment> Payments { get; }
    DbSet<StockMovement> StockMovements { get; }
    DbSet<DocumentSequence> DocumentSequences { get; }

    DatabaseFacade Database { get; }

    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}

public interface IAppDbContextFactory
{
    /// <summary>
    /// Each call returns a new context that the caller owns and must dispose.
    /// </summary>
    IAppDbContext Create();
}

public interface IInvoiceDocumentService
{
    /// <summary>Builds a PDF for one invoice.</summary>
    byte[] GeneratePdf(Invoice invoice, BusinessProfile business, InvoiceFormat format);

    /// <summary>Renders the document as one image per page.</summary>
    IReadOnlyList<byte[]> GenerateImages(Invoice invoice, BusinessProfile business, InvoiceFormat format, int dpi);
}

public interface IBackupService
{
    /// <summary>Backs up the database. Returns the file path.</summary>
    Task<string> BackupAsync(string? folder = null, CancellationToken ct = default);

    /// <summary>
    /// Used when BackupAsync is given no folder.
    /// </summary>
    string DefaultBackupFolder { get; }
}
