namespace Billing.Domain;

public class Product
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>The shop's own item code.</summary>
    public string? Sku { get; set; }
    public string? Barcode { get; set; }
    public string? HsnCode { get; set; }
    public string Unit { get; set; } = "PCS";
    public int? CategoryId { get; set; }
    public Category? Category { get; set; }
    public decimal Mrp { get; set; }
    public decimal SalePrice { get; set; }
    public decimal PurchasePrice { get; set; }
    public decimal TaxRate { get; set; }
    public bool PriceIncludesTax { get; set; }
    public decimal CurrentStock { get; set; }
    public decimal ReorderLevel { get; set; }
    public bool TrackStock { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }

    /// <summary>An active, stock-tracked product at or below its reorder level, as ProductService.GetLowStockAsync counts it.</summary>
    public bool IsLowStock => IsActive && TrackStock && CurrentStock <= ReorderLevel;

    /// <summary>A detached copy for editing.</summary>
    public Product Clone() => (Product)MemberwiseClone();
}
