namespace Billing.Domain;

/// <summary>What the calculator needs of one line. PriceIncludesTax says whether Rate already contains TaxRate.</summary>
public sealed record LineInput(
    decimal Quantity, decimal Rate, decimal DiscountPercent,
    decimal TaxRate, bool PriceIncludesTax);
