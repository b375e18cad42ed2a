namespace Billing.Domain;

/// <summary>One row of a product's stock ledger.</summary>
public class StockMovement
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public DateTime DateUtc { get; set; }
    public StockMovementType Type { get; set; }
    /// <summary>Signed: positive adds stock, negative takes it away.</summary>
    public decimal Quantity { get; set; }
    public decimal BalanceAfter { get; set; }
    public string? ReferenceType { get; set; }
    public int? ReferenceId { get; set; }
    public string? Note { get; set; }
}
