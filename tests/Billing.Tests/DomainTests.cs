/*
 * Tests the domain rules that need no database: line and bill figures from InvoiceCalculator,
 * GSTIN checks and state lookups in Gst, financial-year labels, invoice numbers, and amounts
 * written out in Indian words.
 */
using Billing.Domain;

namespace Billing.Tests;

public class InvoiceCalculatorTests
{
    [Fact]
    public void Intra_state_splits_tax_into_cgst_and_sgst_and_inter_state_charges_igst()
    {
        // Arguments: quantity, rate, discount percent, tax percent, and whether the rate includes
        // tax.
        var line = new LineInput(2, 100, 10, 18, PriceIncludesTax: false);

        var local = InvoiceCalculator.CalculateLine(line, 0, interState: false);
        // 2 × 100 = 200, less 10% = 180 taxable. 18% of 180 is 32.40, split into two halves of
        // 16.20, for a total of 212.40.
        Assert.Equal((200m, 20m, 180m, 16.20m, 16.20m, 0m, 212.40m),
            (local.Gross, local.Discount, local.Taxable, local.Cgst, local.Sgst, local.Igst, local.Total));

        var other = InvoiceCalculator.CalculateLine(line, 0, interState: true);
        // The same 32.40 of tax, all charged as IGST, with the same total.
        Assert.Equal((0m, 0m, 32.40m, 212.40m), (other.Cgst, other.Sgst, other.Igst, other.Total));
    }

    [Fact]
    public void Tax_inclusive_price_is_back_calculated_and_the_halves_still_add_up()
    {
        var r = InvoiceCalculator.CalculateLine(new LineInput(1, 100, 0, 18, PriceIncludesTax: true), 0, false);

        // 100 / 1.18 = 84.745…, which rounds to 84.75 taxable, leaving 15.25 of tax.
        Assert.Equal((84.75m, 15.25m, 100m), (r.Taxable, r.Tax, r.Total));
        // Half of 15.25 is 7.625. The halves go as 7.63 and 7.62 so that they add back to exactly
        // 15.25.
        Assert.Equal((7.63m, 7.62m), (r.Cgst, r.Sgst));
    }

    [Fact]
    public void Line_and_bill_discounts_apply_one_after_the_other()
    {
        var r = InvoiceCalculator.CalculateLine(new LineInput(1, 1000, 10, 0, false), 5, false);

        // 1000 less 10% is 900, and the 5% bill discount then takes 45 of that 900. The discount
        // is 100 + 45 = 145 and the total is 855, with no tax.
        Assert.Equal((145m, 855m), (r.Discount, r.Total));
    }

    [Theory]
    [InlineData(true, 313, 0.50)]
    [InlineData(false, 312.50, 0)]
    public void Round_off_brings_the_grand_total_to_the_rupee_half_away_from_zero(bool roundOff, decimal grand, decimal diff)
    {
        // The first line comes to 212.40 as in the first test, and the untaxed second line to
        // 100.10, giving 312.50.
        var totals = InvoiceCalculator.Calculate(
            [new LineInput(2, 100, 10, 18, false), new LineInput(1, 100.10m, 0, 0, false)], 0, false, roundOff);

        // 312.50 rounds up to 313 with a round-off of 0.50. With round-off off, the total stays at
        // 312.50.
        Assert.Equal((grand, diff), (totals.GrandTotal, totals.RoundOff));
        Assert.Equal((300.10m, 20m, 280.10m, 32.40m), (totals.SubTotal, totals.DiscountTotal, totals.TaxableTotal, totals.TaxTotal));
    }

    /// <summary>
    /// Each row breaks one rule: zero quantity, negative rate, line discount over 100, negative
    /// tax, and bill discount over 100.
    /// </summary>
    [Theory]
    [InlineData(0, 10, 0, 18, 0)]
    [InlineData(1, -1, 0, 18, 0)]
    [InlineData(1, 10, 101, 18, 0)]
    [InlineData(1, 10, 0, -1, 0)]
    [InlineData(1, 10, 0, 18, 101)]
    public void Out_of_range_inputs_are_rejected(decimal qty, decimal rate, decimal discount, decimal tax, decimal billDiscount)
    {
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            InvoiceCalculator.CalculateLine(new LineInput(qty, rate, discount, tax, false), billDiscount, false));
    }
}

public class GstTests
{
    /// <summary>
    /// Refused: lower case, unknown state "99", only 14 characters, a wrong letter near the end,
    /// and null.
    /// </summary>
    [Theory]
    [InlineData("27AAPFU0939F1ZV", true)]
    [InlineData("27aapfu0939f1zv", false)]
    [InlineData("99AAPFU0939F1ZV", false)]
    [InlineData("27AAPFU0939F1Z", false)]
    [InlineData("27AAPFU0939F1XV", false)]
    [InlineData(null, false)]
    public void Gstin_must_have_the_15_character_shape_and_a_known_state(string? gstin, bool valid)
    {
        Assert.Equal(valid, Gst.IsValidGstin(gstin));
    }

    [Fact]
    public void State_comes_from_the_gstin_and_decides_inter_state()
    {
        Assert.Equal("27", Gst.StateCodeFromGstin("27AAPFU0939F1ZV"));
        Assert.Null(Gst.StateCodeFromGstin(null));
        Assert.Equal("Maharashtra", Gst.StateName("27"));
        Assert.Null(Gst.StateName("99"));

        Assert.True(Gst.IsInterState("27", "29"));
        Assert.False(Gst.IsInterState("27", "27"));
        // A missing state never makes a bill inter-state.
        Assert.False(Gst.IsInterState("27", null));
    }
}

public class NumberingAndWordsTests
{
    /// <summary>
    /// The year turns on 1 April. The second part is the last two digits of the next year, so 1999
    /// ends in "00".
    /// </summary>
    [Theory]
    [InlineData(2026, 3, 31, "2025-26")]
    [InlineData(2026, 4, 1, "2026-27")]
    [InlineData(1999, 12, 31, "1999-00")]
    public void Financial_year_runs_from_april_to_march(int y, int m, int d, string expected)
    {
        // 23:59 is used to show that the last minute of 31 March still belongs to the old year.
        Assert.Equal(expected, FinancialYear.For(new DateTime(y, m, d, 23, 59, 0)));
    }

    [Fact]
    public void Invoice_number_joins_prefix_year_and_padded_sequence_with_slashes()
    {
        // The sequence is padded to four digits.
        Assert.Equal("INV/2026-27/0007", InvoiceNumber.Format("INV", "2026-27", 7));
    }

    /// <summary>
    /// A lakh is 1,00,000 and a crore 1,00,00,000, so 12345678 reads as 1 crore 23 lakh 45 thousand
    /// 678. Paise are the two decimals: .50 is Fifty and .05 is Five.
    /// </summary>
    [Theory]
    [InlineData("0", "Rupees Zero Only")]
    [InlineData("1234.50", "Rupees One Thousand Two Hundred Thirty Four and Fifty Paise Only")]
    [InlineData("100000", "Rupees One Lakh Only")]
    [InlineData("12345678.05", "Rupees One Crore Twenty Three Lakh Forty Five Thousand Six Hundred Seventy Eight and Five Paise Only")]
    public void Amount_in_words_uses_indian_numbering(string amount, string expected)
    {
        // The invariant culture makes "1234.50" parse the same on any machine.
        Assert.Equal(expected, AmountInWords.Rupees(decimal.Parse(amount, System.Globalization.CultureInfo.InvariantCulture)));
    }
}
