/*
 * Manages the product catalogue and its stock ledger, using a short-lived database context that
 * each public method creates from the factory and disposes when it returns. Reads use no-tracking
 * queries, so the products they return are detached from any context. Writes validate their input
 * first, then load or add entities and commit everything with a single SaveChangesAsync. Stock
 * only changes together with a new StockMovement row whose BalanceAfter records the resulting
 * stock, and GetStockLedgerAsync reads those rows back newest first. Two shared helpers trim text
 * to null and escape LIKE patterns.
 */
using System.Linq.Expressions;
using Billing.Domain;
using Microsoft.EntityFrameworkCore;

namespace Billing.Application;

public sealed class ProductService
{
    private readonly IAppDbContextFactory _dbFactory;
    /// <summary>
    /// Timestamps for created and updated times and for ledger rows are read through this
    /// TimeProvider rather than the system clock.
    /// </summary>
    private readonly TimeProvider _clock;

    public ProductService(IAppDbContextFactory dbFactory, TimeProvider clock)
    {
        _dbFactory = dbFactory;
        _clock = clock;
    }

    /// <summary>Searches by name, code or barcode. Used by billing and the product screen.</summary>
    public async Task<List<Product>> SearchAsync(string text, bool includeInactive = false, int take = 1000, CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();

        // Category is loaded eagerly because the context is disposed before the caller uses the
        // results.
        IQueryable<Product> query = db.Products.AsNoTracking().Include(p => p.Category);

        if (!includeInactive)
        {
            query = query.Where(p => p.IsActive);
        }

        // Blank or whitespace text applies no search filter, so the result is simply the first
        // take products by name.
        if (!string.IsNullOrWhiteSpace(text))
        {
            var term = text.Trim();
            // Example: the input 50%_off becomes %50\%\_off%, so the user's % and _ match
            // literally, with backslash passed to Like as the escape character.
            var like = $"%{EscapeLike(term)}%";
            // Name and SKU also match as substrings anywhere, while the barcode is only compared
            // exactly.
            query = query.Where(p =>
                EF.Functions.Like(p.Name, like, @"\") ||
                p.Sku == term ||
                p.Barcode == term ||
                EF.Functions.Like(p.Sku, like, @"\"));
        }

        // Ordering before Take keeps the cap deterministic: with take 1000, the first 1000 names
        // alphabetically are returned.
        return await query.OrderBy(p => p.Name).Take(take).ToListAsync(ct);
    }

    /// <summary>Exact match on code or barcode. A barcode scan uses this, so it must be exact.</summary>
    public async Task<Product?> FindByCodeAsync(string code, CancellationToken ct = default)
    {
        // A blank code returns null before any database context is created.
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        var c = code.Trim();
        await using var db = _dbFactory.Create();
        // Inactive products never match. If one product's barcode equals another's SKU,
        // FirstOrDefault returns one of them with no defined order.
        return await db.Products.AsNoTracking()
            .Where(p => p.IsActive && (p.Barcode == c || p.Sku == c))
            .FirstOrDefaultAsync(ct);
    }

    public async Task<List<Product>> GetLowStockAsync(int take = 50, CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        // Only active, stock-tracked products at or below their reorder level are returned, lowest
        // stock first, so stock -2 comes before 0, which comes before 3.
        return await db.Products.AsNoTracking()
            .Where(p => p.IsActive && p.TrackStock && p.CurrentStock <= p.ReorderLevel)
            .OrderBy(p => p.CurrentStock)
            .Take(take)
            .ToListAsync(ct);
    }

    public async Task<List<string>> GetCategoryNamesAsync(CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        return await db.Categories.AsNoTracking().OrderBy(c => c.Name).Select(c => c.Name).ToListAsync(ct);
    }

    /// <summary>
    /// Saves a product. A non-zero <paramref name="openingStock"/> on a new product
    /// writes both the stock and a ledger row, so the two always agree.
    /// </summary>
    public async Task<Product> SaveAsync(Product input, string? categoryName, decimal openingStock = 0m,
        CancellationToken ct = default)
    {
        // All validation runs before a context exists, so rejected input reads and writes nothing.
        var name = input.Name.Trim();
        if (name.Length == 0)
        {
            throw new BusinessRuleException("Product name is required.");
        }

        if (input.SalePrice < 0 || input.PurchasePrice < 0 || input.Mrp < 0)
        {
            throw new BusinessRuleException("Prices cannot be negative.");
        }

        // The range is inclusive: a rate of 0 or 100 passes, and 100.01 fails.
        if (input.TaxRate is < 0 or > 100)
        {
            throw new BusinessRuleException("GST rate must be between 0 and 100%.");
        }

        if (openingStock < 0)
        {
            throw new BusinessRuleException("Opening stock cannot be negative.");
        }

        // A blank barcode or SKU is stored as null, and null values skip the uniqueness checks
        // below, so any number of products may have neither.
        var barcode = Clean(input.Barcode);
        var sku = Clean(input.Sku);

        await using var db = _dbFactory.Create();

        // The check p.Id != input.Id leaves out the product being edited; for a new product the Id
        // is 0, so every existing product is compared.
        if (barcode is not null &&
            await db.Products.AnyAsync(p => p.Id != input.Id && p.Barcode == barcode, ct))
        {
            throw new BusinessRuleException($"Another product already uses barcode {barcode}.");
        }

        if (sku is not null &&
            await db.Products.AnyAsync(p => p.Id != input.Id && p.Sku == sku, ct))
        {
            throw new BusinessRuleException($"Another product already uses code {sku}.");
        }

        var now = _clock.GetUtcNow().UtcDateTime;

        Product entity;
        if (input.Id == 0)
        {
            entity = new Product { CreatedAtUtc = now };
            db.Products.Add(entity);
        }
        else
        {
            // Edits load a tracked entity and copy only the listed fields. CurrentStock and
            // CreatedAtUtc are never taken from input, so stock can only change through the ledger
            // paths.
            entity = await db.Products.FirstOrDefaultAsync(p => p.Id == input.Id, ct)
                     ?? throw new BusinessRuleException("This product no longer exists.");
        }

        entity.Name = name;
        entity.Sku = sku;
        entity.Barcode = barcode;
        entity.HsnCode = Clean(input.HsnCode);
        // The unit defaults to PCS, and for example " kg " is stored as KG.
        entity.Unit = string.IsNullOrWhiteSpace(input.Unit) ? "PCS" : input.Unit.Trim().ToUpperInvariant();
        entity.Mrp = input.Mrp;
        entity.SalePrice = input.SalePrice;
        entity.PurchasePrice = input.PurchasePrice;
        entity.TaxRate = input.TaxRate;
        entity.PriceIncludesTax = input.PriceIncludesTax;
        entity.ReorderLevel = input.ReorderLevel;
        entity.TrackStock = input.TrackStock;
        entity.IsActive = input.IsActive;
        entity.UpdatedAtUtc = now;
        // When no category name is given, both the navigation and CategoryId are cleared, so an
        // edited product drops its previous category.
        entity.Category = await FindOrCreateCategoryAsync(db, categoryName, ct);
        if (entity.Category is null)
        {
            entity.CategoryId = null;
        }

        // Opening stock applies only to new products and is ignored on edits. Example:
        // openingStock 12 sets CurrentStock to 12 and adds an Opening row with Quantity 12 and
        // BalanceAfter 12; the row links to the product through the navigation because the product
        // has no Id yet.
        if (input.Id == 0 && openingStock != 0)
        {
            entity.CurrentStock = openingStock;
            db.StockMovements.Add(new StockMovement
            {
                Product = entity,
                DateUtc = now,
                Type = StockMovementType.Opening,
                Quantity = openingStock,
                BalanceAfter = openingStock,
                Note = "Opening stock",
            });
        }

        // One save commits the product, any new category and the opening ledger row together.
        await db.SaveChangesAsync(ct);
        return entity;
    }

    /// <summary>
    /// Manual stock correction (count adjustment, waste). Records a ledger row so the
    /// balance stays explainable; it does not create or edit any invoice.
    /// </summary>
    public async Task AdjustStockAsync(int productId, decimal delta, string? note, CancellationToken ct = default)
    {
        // A zero delta writes nothing, so the ledger never gets a row that changes no stock.
        if (delta == 0)
        {
            return;
        }

        await using var db = _dbFactory.Create();
        var product = await db.Products.FirstOrDefaultAsync(p => p.Id == productId, ct)
                      ?? throw new BusinessRuleException("This product no longer exists.");

        // The delta may be negative and is applied as given. Example: stock 5 with delta -7 gives
        // -2, which is also recorded as BalanceAfter.
        product.CurrentStock += delta;
        db.StockMovements.Add(new StockMovement
        {
            ProductId = product.Id,
            DateUtc = _clock.GetUtcNow().UtcDateTime,
            Type = StockMovementType.Adjustment,
            Quantity = delta,
            BalanceAfter = product.CurrentStock,
            Note = Clean(note),
        });
        await db.SaveChangesAsync(ct);
    }

    public async Task<List<StockMovement>> GetStockLedgerAsync(int productId, CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        // Rows are ordered newest first; rows with the same timestamp fall back to the highest Id
        // first.
        return await db.StockMovements.AsNoTracking()
            .Where(m => m.ProductId == productId)
            .OrderByDescending(m => m.DateUtc)
            .ThenByDescending(m => m.Id)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Categories are matched by exact trimmed name. A newly created category is only added to the
    /// context and is saved by the caller's SaveChangesAsync.
    /// </summary>
    private static async Task<Category?> FindOrCreateCategoryAsync(IAppDbContext db, string? name,
        CancellationToken ct)
    {
        var n = Clean(name);
        if (n is null)
        {
            return null;
        }

        var existing = await db.Categories.FirstOrDefaultAsync(c => c.Name == n, ct);
        if (existing is not null)
        {
            return existing;
        }

        var created = new Category { Name = n };
        db.Categories.Add(created);
        return created;
    }

    /// <summary>
    /// Null, empty and whitespace all become null; any other string is trimmed. SettingsService
    /// also uses this helper.
    /// </summary>
    internal static string? Clean(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Backslash is escaped first so that the backslashes added for % and _ are not doubled again.
    /// </summary>
    internal static string EscapeLike(string s) =>
        s.Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_");
}
