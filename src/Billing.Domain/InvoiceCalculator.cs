namespace Billing.Domain;

/// <summary>Calculated figures for a single line item.</summary>
public sealed record LineResult(
    decimal Gross, decimal Discount, decimal Taxable,
    decimal Cgst, decimal Sgst, decimal Igst, decimal Tax, decimal Total);

/// <summary>Totals for a whole invoice.</summary>
public sealed record InvoiceTotals(
    IReadOnlyList<LineResult> Lines,
    decimal SubTotal, decimal DiscountTotal, decimal TaxableTotal,
    decimal Cgst, decimal Sgst, decimal Igst, decimal TaxTotal,
    decimal RoundOff, decimal GrandTotal);

/// <summary>
/// Pure GST billing mathematics. No I/O, no framework references — fully unit-testable.
///
/// Calculation order:
///   1. Gross    = Quantity × Rate
///   2. The line discount and the bill-level discount are applied one after the other
///      to the gross; the resulting discount amount is rounded once.
///   3. If the price is tax-inclusive, the taxable value is back-calculated:
///        taxable = gross-after-discount × 100 / (100 + taxRate)
///      Otherwise tax is added on top of the taxable value.
///   4. Tax is split into CGST + SGST (intra-state) or IGST (inter-state).
/// Money is rounded to two decimals at each step.
/// </summary>
public static class InvoiceCalculator
{
    public static LineResult CalculateLine(LineInput line, decimal billDiscountPercent, bool interState)
    {
        Validate(line, billDiscountPercent);

        var gross         = Money.Round(line.Quantity * line.Rate, 2);
        var discounted    = gross * (1 - line.DiscountPercent / 100m) * (1 - billDiscountPercent / 100m);
        var discount      = Money.Round(gross - discounted, 2);
        var afterDiscount = gross - discount;

        decimal taxable;
        decimal tax;
        if (line.PriceIncludesTax)
        {
            taxable = Money.Round(afterDiscount * 100m / (100m + line.TaxRate), 2);
            tax     = afterDiscount - taxable;
        }
        else
        {
            taxable = afterDiscount;
            tax     = Money.Round(taxable * line.TaxRate / 100m, 2);
        }

        decimal cgst = 0m, sgst = 0m, igst = 0m;
        if (interState)
        {
            igst = tax;
        }
        else
        {
            cgst = Money.Round(tax / 2m, 2);
            sgst = tax - cgst; // keep the sum exactly equal to tax
        }

        return new LineResult(
            Gross: gross,
            Discount: discount,
            Taxable: taxable,
            Cgst: cgst, Sgst: sgst, Igst: igst, Tax: tax,
            Total: taxable + tax);
    }

    /// <summary>
    /// Sums all lines, applies the optional round-off, and returns the invoice grand total.
    /// </summary>
    public static InvoiceTotals Calculate(
        IEnumerable<LineInput> lines,
        decimal billDiscountPercent,
        bool interState,
        bool roundOffToRupee)
    {
        var results = lines.Select(l => CalculateLine(l, billDiscountPercent, interState)).ToList();

        var preRound = results.Sum(r => r.Total);
        var grand    = roundOffToRupee ? Money.Round(preRound, 0) : preRound;

        var subTotal      = results.Sum(r => r.Gross);
        var discountTotal = results.Sum(r => r.Discount);
        var taxable       = results.Sum(r => r.Taxable);
        var cgst          = results.Sum(r => r.Cgst);
        var sgst          = results.Sum(r => r.Sgst);
        var igst          = results.Sum(r => r.Igst);
        var tax           = results.Sum(r => r.Tax);

        return new InvoiceTotals(results, subTotal, discountTotal, taxable,
                                 cgst, sgst, igst, tax, grand - preRound, grand);
    }

    private static void Validate(LineInput line, decimal billDiscountPercent)
    {
        if (line.Quantity <= 0) throw new ArgumentOutOfRangeException(nameof(line), "Quantity must be greater than zero.");
        if (line.Rate < 0) throw new ArgumentOutOfRangeException(nameof(line), "Rate cannot be negative.");
        if (line.DiscountPercent is < 0 or > 100) throw new ArgumentOutOfRangeException(nameof(line), "Discount must be between 0 and 100%.");
        if (line.TaxRate < 0) throw new ArgumentOutOfRangeException(nameof(line), "Tax rate cannot be negative.");
        if (billDiscountPercent is < 0 or > 100) throw new ArgumentOutOfRangeException(nameof(billDiscountPercent), "Bill discount must be between 0 and 100%.");
    }
}
