/*
 * Builds a QuestPDF document that prints one invoice as a thermal-roll receipt. The receipt has
 * the business header, the bill number and date, an optional customer block, the item lines, the
 * tax split, the total, the payments and a footer. Create stacks everything in one column. Rule
 * adds a separator to that column, and Line adds a label/value row. The narrow flag shrinks the
 * margins, fonts and fixed column widths for small rolls. Fmt handles text formatting.
 */
using Billing.Domain;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Billing.Infrastructure.Documents;

// Thermal receipt: a single continuous-height page at the configured roll width.
internal static class ReceiptLayout
{
    public static QuestPDF.Fluent.Document Create(Invoice inv, BusinessProfile biz, int widthMm)
    {
        // A 58 mm roll counts as narrow, while 70 mm and 80 mm rolls get the wider layout.
        bool narrow = widthMm < 70;
        return QuestPDF.Fluent.Document.Create(c => c.Page(page =>
        {
            // The width is fixed and the height follows the content, so a long bill stays on one
            // page instead of breaking.
            page.ContinuousSize(widthMm, Unit.Millimetre);
            page.MarginHorizontal(narrow ? 3 : 4, Unit.Millimetre);
            page.MarginVertical(3, Unit.Millimetre);
            page.DefaultTextStyle(t => t.FontFamily(FontSetup.Families).FontSize(narrow ? 7 : 8).FontColor(Colors.Black));
            page.Content().Column(col =>
            {
                col.Item().AlignCenter().Text(string.IsNullOrWhiteSpace(biz.Name) ? "Your Business Name" : biz.Name).FontSize(narrow ? 10 : 12).Bold();
                foreach (var addr in Fmt.AddressLines(biz)) col.Item().AlignCenter().Text(addr);
                if (!string.IsNullOrWhiteSpace(biz.Phone)) col.Item().AlignCenter().Text("Ph: " + biz.Phone);
                if (!string.IsNullOrWhiteSpace(biz.Gstin)) col.Item().AlignCenter().Text("GSTIN: " + biz.Gstin);
                Rule(col);
                // A cancelled status overrides the heading. Otherwise "TAX INVOICE" appears only
                // when the business has a GSTIN.
                col.Item().AlignCenter().Text(inv.Status == InvoiceStatus.Cancelled
                    ? "*** CANCELLED ***"
                    : (string.IsNullOrWhiteSpace(biz.Gstin) ? "INVOICE" : "TAX INVOICE")).SemiBold();
                col.Item().Row(r =>
                {
                    r.RelativeItem().Text("Bill: " + inv.Number);
                    // The stored UTC time is shown in the machine's local zone, and the invariant
                    // culture keeps the date pattern the same on any locale.
                    r.AutoItem().Text(inv.InvoiceDateUtc.ToLocalTime().ToString("dd-MM-yy HH:mm", System.Globalization.CultureInfo.InvariantCulture));
                });
                // Walk-in sales skip the customer name, phone and GSTIN entirely.
                if (!Fmt.IsWalkIn(inv))
                {
                    col.Item().Text("Customer: " + inv.CustomerName + (string.IsNullOrWhiteSpace(inv.CustomerPhone) ? "" : $" ({inv.CustomerPhone})"));
                    if (!string.IsNullOrWhiteSpace(inv.CustomerGstin)) col.Item().Text("GSTIN: " + inv.CustomerGstin);
                }
                Rule(col);
                // Item header
                col.Item().Row(r =>
                {
                    r.RelativeItem().Text("Item").SemiBold();
                    // These fixed widths (40/38 narrow, 60/50 wide) must match the ones in the
                    // item rows below so the headings sit over their values.
                    r.ConstantItem(narrow ? 40 : 60).AlignRight().Text("Qty x Rate").SemiBold();
                    r.ConstantItem(narrow ? 38 : 50).AlignRight().Text("Amount").SemiBold();
                });
                Rule(col);
                foreach (var l in inv.Lines)
                {
                    col.Item().Text(l.ProductName);
                    col.Item().Row(r =>
                    {
                        // Lines without a discount get an empty left cell so the three-cell row
                        // keeps the same shape.
                        r.RelativeItem().Text(l.DiscountPercent > 0 ? "  Disc " + Fmt.Percent(l.DiscountPercent) : "");
                        r.ConstantItem(narrow ? 40 : 60).AlignRight().Text($"{Fmt.Qty(l.Quantity)} x {Fmt.Amount(l.Rate)}");
                        r.ConstantItem(narrow ? 38 : 50).AlignRight().Text(Fmt.Amount(l.LineTotal));
                    });
                }
                Rule(col);
                // The quantity figure adds the raw quantities of all lines, so quantities of 2 and
                // 0.5 show as a total of 2.5.
                Line(col, $"Items: {inv.Lines.Count}   Qty: {Fmt.Qty(inv.Lines.Sum(i => i.Quantity))}", "");
                // Tax rows print only when there is tax. An inter-state sale shows a single IGST
                // row, and any other sale shows CGST and SGST.
                if (inv.TaxTotal > 0)
                {
                    Line(col, "Taxable", Fmt.Amount(inv.TaxableTotal));
                    if (inv.IsInterState) Line(col, "IGST", Fmt.Amount(inv.IgstTotal));
                    else { Line(col, "CGST", Fmt.Amount(inv.CgstTotal)); Line(col, "SGST", Fmt.Amount(inv.SgstTotal)); }
                }
                if (inv.RoundOff != 0) Line(col, "Round off", Fmt.Amount(inv.RoundOff));
                col.Item().PaddingVertical(2).Row(r =>
                {
                    r.RelativeItem().Text("TOTAL").FontSize(narrow ? 10 : 12).Bold();
                    r.AutoItem().Text(Fmt.Rupees(inv.GrandTotal)).FontSize(narrow ? 10 : 12).Bold();
                });
                // Payments and the balance are hidden on cancelled invoices, and the balance
                // appears only when something is still owed.
                if (inv.Status != InvoiceStatus.Cancelled)
                {
                    foreach (var p in inv.Payments) Line(col, "Paid by " + Fmt.Mode(p.Mode), Fmt.Amount(p.Amount));
                    if (inv.Balance > 0) Line(col, "Balance due", Fmt.Amount(inv.Balance));
                }
                if (inv.DiscountTotal > 0)
                    col.Item().AlignCenter().Text("You saved " + Fmt.Rupees(inv.DiscountTotal)).SemiBold();
                Rule(col);
                if (!string.IsNullOrWhiteSpace(biz.UpiId)) col.Item().AlignCenter().Text("UPI: " + biz.UpiId);
                if (!string.IsNullOrWhiteSpace(biz.ReceiptFooter)) col.Item().AlignCenter().Text(biz.ReceiptFooter);
            });
        }));
    }

    /// <summary>
    /// Draws a half-point black rule with a little vertical space above and below it.
    /// </summary>
    private static void Rule(ColumnDescriptor col) => col.Item().PaddingVertical(2).LineHorizontal(0.5f, Unit.Point).LineColor(Colors.Black);

    /// <summary>
    /// The label takes the remaining width, and the value keeps its natural width at the right
    /// edge.
    /// </summary>
    private static void Line(ColumnDescriptor col, string label, string value) =>
        col.Item().Row(r => { r.RelativeItem().Text(label); r.AutoItem().Text(value); });
}
