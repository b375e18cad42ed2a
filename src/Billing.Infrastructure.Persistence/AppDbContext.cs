/*
 * Maps the billing entities to SQLite tables. Each table is a set from Set<T>(), and
 * OnModelCreating adds the key, unique indexes and relations that EF Core conventions would not
 * infer by themselves.
 */
using Billing.Application;
using Billing.Domain;
using Microsoft.EntityFrameworkCore;

namespace Billing.Infrastructure.Persistence;

/// <summary>The SQLite database. The schema is created at start-up with EnsureCreated.</summary>
public sealed class AppDbContext(DbContextOptions<AppDbContext> options) : DbContext(options), IAppDbContext
{
    public DbSet<BusinessProfile> BusinessProfiles => Set<BusinessProfile>();
    public DbSet<AppSettings> AppSettings => Set<AppSettings>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Invoice> Invoices => Set<Invoice>();
    public DbSet<InvoiceLine> InvoiceLines => Set<InvoiceLine>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<DocumentSequence> DocumentSequences => Set<DocumentSequence>();

    /// <summary>
    /// EnsureCreated builds the schema only when no database exists yet, so a change made here does
    /// not reach a database file that was already created.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder model)
    {
        // EF Core infers no key from a property named Key, so without this line building the model
        // fails.
        model.Entity<DocumentSequence>().HasKey(s => s.Key);
        // Saving a second category with a name already in use fails on SQLite's unique constraint;
        // invoice numbers below are kept unique the same way.
        model.Entity<Category>().HasIndex(c => c.Name).IsUnique();
        model.Entity<Product>().HasOne(p => p.Category).WithMany().HasForeignKey(p => p.CategoryId);
        model.Entity<Invoice>().HasIndex(i => i.Number).IsUnique();
        // WithOne() without a navigation: lines and payments hold only the InvoiceId foreign key
        // and no reference back to their invoice.
        model.Entity<Invoice>().HasMany(i => i.Lines).WithOne().HasForeignKey(l => l.InvoiceId);
        model.Entity<Invoice>().HasMany(i => i.Payments).WithOne().HasForeignKey(p => p.InvoiceId);
        model.Entity<StockMovement>().HasOne(m => m.Product).WithMany().HasForeignKey(m => m.ProductId);
    }
}
