/*
 * Renders invoices to PDF and PNG with InvoiceDocumentService and reads them back: the PDF text
 * with PdfPig, and the PNG width from its header bytes. Bill builds each invoice from
 * InvoiceCalculator figures, so the printed totals are the ones the calculator gives. PdfText
 * strips white space, so the text checks pass however the renderer wraps lines.
 */
using System.Buffers.Binary;
using System.Globalization;
using Billing.Domain;
using Billing.Infrastructure.Documents;
using UglyToad.PdfPig;

namespace Billing.Tests;

public sealed class DocumentTests
{
    private static readonly string[] Names = ["Basmati Rice", "Toor Dal", "Sunflower Oil"];

    private static readonly BusinessProfile Shop = new()
    {
        Name = "Shree Ganesh Stores", AddressLine1 = "45 Station Road", City = "Pune", StateCode = "27",
        Gstin = "27AAAAA0000A1Z5", TermsAndConditions = "Goods once sold will not be taken back.",
    };

    /// <summary>An invoice whose figures come from the calculator, as the billing service saves it.</summary>
    private static Invoice Bill(int lines, bool interState)
    {
        var inputs = Enumerable.Range(1, lines).Select(i => new LineInput(i, 100m + i, 0, i % 2 == 0 ? 5 : 18, false)).ToList();
        // No bill discount, and round-off on, as in Calculate's use in DomainTests.
        var t = InvoiceCalculator.Calculate(inputs, 0, interState, true);
        var invoice = new Invoice
        {
            Number = "INV/25-26/0042", CustomerName = "Ravi Traders", IsInterState = interState,
            PlaceOfSupplyStateCode = interState ? "29" : "27", InvoiceDateUtc = new DateTime(2025, 6, 1, 6, 0, 0, DateTimeKind.Utc),
            SubTotal = t.SubTotal, TaxableTotal = t.TaxableTotal, CgstTotal = t.Cgst, SgstTotal = t.Sgst, IgstTotal = t.Igst,
            TaxTotal = t.TaxTotal, RoundOff = t.RoundOff, GrandTotal = t.GrandTotal, Status = InvoiceStatus.Unpaid,
        };
        // Result rows come in input order, so index i pairs each row with inputs[i]. Lines past
        // the three names are called "Product n", which the long-bill test looks for.
        invoice.Lines.AddRange(t.Lines.Select((r, i) => new InvoiceLine
        {
            LineNo = i + 1, ProductName = i < Names.Length ? Names[i] : "Product " + (i + 1), Unit = "pcs",
            Quantity = inputs[i].Quantity, Rate = inputs[i].Rate, TaxRate = inputs[i].TaxRate, GrossAmount = r.Gross,
            TaxableAmount = r.Taxable, CgstAmount = r.Cgst, SgstAmount = r.Sgst, IgstAmount = r.Igst, TaxAmount = r.Tax, LineTotal = r.Total,
        }));
        return invoice;
    }

    /// <summary>Each page's text in drawing order, without white space (wrapped lines join up).</summary>
    private static List<string> PdfText(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        return document.GetPages().Select(p => Squash(p.Text)).ToList();
    }

    private static string Squash(string s) => string.Concat(s.Where(c => !char.IsWhiteSpace(c)));

    [Theory]
    [InlineData(InvoiceFormat.A4, false)]
    [InlineData(InvoiceFormat.A5, true)]
    [InlineData(InvoiceFormat.Thermal80mm, false)]
    [InlineData(InvoiceFormat.Thermal58mm, true)]
    public void GeneratePdf_prints_the_bill_with_its_taxes_and_total(InvoiceFormat format, bool interState)
    {
        var invoice = Bill(3, interState);

        var text = Assert.Single(PdfText(new InvoiceDocumentService().GeneratePdf(invoice, Shop, format)));

        // Indian digit grouping, so a total such as 123456 prints as ₹1,23,456.00.
        var total = "₹" + invoice.GrandTotal.ToString("N2", CultureInfo.GetCultureInfo("en-IN"));
        foreach (var expected in Names.Append(invoice.Number).Append("Ravi Traders").Append(total))
            Assert.Contains(Squash(expected), text);
        // Only inter-state bills print IGST at all.
        Assert.Equal(interState, text.Contains("IGST"));
        // Local bills print both CGST and SGST.
        Assert.Equal(!interState, text.Contains("CGST") && text.Contains("SGST"));
        // Only the A4 and A5 formats print the amount in words; the thermal formats do not.
        Assert.Equal(format is InvoiceFormat.A4 or InvoiceFormat.A5, text.Contains(Squash(AmountInWords.Rupees(invoice.GrandTotal))));
    }

    [Fact]
    public void GeneratePdf_runs_a_long_A4_bill_onto_a_second_page()
    {
        // Forty-five lines on A4 fill more than one page but not three.
        var pages = PdfText(new InvoiceDocumentService().GeneratePdf(Bill(45, false), Shop, InvoiceFormat.A4));

        Assert.Equal(2, pages.Count);
        // The page footer "Page n of m" with its spaces removed.
        Assert.Contains("Page1of2", pages[0]);
        Assert.Contains("Page2of2", pages[1]);
        // The last line runs onto the second page and is not repeated on the first.
        Assert.Contains("Product45", pages[1]);
        Assert.DoesNotContain("Product45", pages[0]);
    }

    [Theory]
    [InlineData(InvoiceFormat.A4, 100, 827)]          // 210 mm
    [InlineData(InvoiceFormat.Thermal80mm, 203, 639)] // 80 mm
    public void GenerateImages_gives_one_png_page_at_the_dpi_asked(InvoiceFormat format, int dpi, int width)
    {
        var images = new InvoiceDocumentService().GenerateImages(Bill(3, false), Shop, format, dpi);

        var png = Assert.Single(images);
        // Bytes 1 to 3 of a PNG signature are the letters PNG.
        Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(png, 1, 3));
        // The IHDR width is a big-endian int at offset 16. 210 mm at 100 dpi is 210 / 25.4 × 100 =
        // 826.8, giving 827; 80 mm at 203 dpi is 639.4, giving 639. So the width is rounded to the
        // nearest pixel.
        Assert.Equal(width, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
    }
}
