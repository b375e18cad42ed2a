/*
 * Lays out a tax invoice PDF for an invoice and business profile with QuestPDF's fluent API.
 * Create sets the page size, margin and base font, then fills the header, content and footer slots
 * through Header, Body and Footer. Body in turn calls ItemsTable, TaxSummary and Totals, and small
 * cell helpers at the bottom give the tables and rows a shared style. The compact flag flows down
 * every call to shrink margins, fonts and fixed widths, while IsInterState chooses between an IGST
 * column and a CGST/SGST pair wherever tax is shown. The only shared state is three read-only
 * colours.
 */
using System;
using System.Globalization;
using System.Linq;
using Billing.Domain;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Billing.Infrastructure.Documents;

/// <summary>
/// Renders an <see cref="Invoice"/> as a PDF. One template covers every page size — the
/// page geometry is passed in by the caller, and <c>compact</c> tightens the layout for
/// the smaller A5 page.
/// </summary>
internal static class TaxInvoiceLayout
{
    /// <summary>
    /// Accent is used for the business name, the document title and the rule under the header, and
    /// Muted dims labels. Rule is only used for the borders of the tax-summary cells.
    /// </summary>
    private static readonly Color Accent = Colors.Blue.Darken3;
    private static readonly Color Muted = Colors.Grey.Darken1;
    private static readonly Color Rule = Colors.Grey.Lighten1;

    /// <summary>
    /// The size is passed straight to the page. Compact gives a 20pt margin and a 7.5pt base font
    /// instead of 30pt and 9pt, and QuestPDF repeats the header and footer on every page it
    /// generates.
    /// </summary>
    public static Document Create(
        Invoice inv, BusinessProfile biz, PageSize size, bool compact)
        => Document.Create(container => container.Page(page =>
        {
            page.Size(size);
            page.Margin(compact ? 20 : 30);
            page.DefaultTextStyle(t => t.FontFamily(FontSetup.Families).FontSize(compact ? 7.5f : 9f));

            page.Header().Element(c => Header(c, inv, biz, compact));
            // The 8pt vertical padding keeps the body clear of the header rule and of the footer.
            page.Content().PaddingVertical(8).Element(c => Body(c, inv, biz, compact));
            page.Footer().Element(c => Footer(c, biz));
        }));

    // ---------- header ----------

    private static void Header(IContainer container, Invoice inv, BusinessProfile biz, bool compact)
    {
        container.Column(col =>
        {
            col.Item().Row(row =>
            {
                // The property pattern is false both for null and for zero length, so a blank logo
                // leaves no empty square. FitArea scales the image into the 60pt box (44pt when
                // compact) and keeps its proportions.
                if (biz.Logo is { Length: > 0 })
                    row.ConstantItem(compact ? 44 : 60).Height(compact ? 44 : 60).Image(biz.Logo).FitArea();

                // The same test as above decides the 8pt left gap, so the text only moves right
                // when a logo was actually drawn.
                row.RelativeItem().PaddingLeft(biz.Logo is { Length: > 0 } ? 8 : 0).Column(c =>
                {
                    c.Item().Text(string.IsNullOrWhiteSpace(biz.Name) ? "Your Business Name" : biz.Name)
                        .FontSize(compact ? 13 : 16).Bold().FontColor(Accent);
                    foreach (var line in Fmt.AddressLines(biz)) c.Item().Text(line);
                    var contact = Fmt.Contact(biz);
                    if (contact != null) c.Item().Text(contact);
                    if (!string.IsNullOrWhiteSpace(biz.Gstin))
                        c.Item().Text(t => { t.Span("GSTIN: ").SemiBold(); t.Span(biz.Gstin); });
                });

                // The title block has a fixed width, 170pt or 130pt when compact, and the business
                // details take the rest of the row.
                row.ConstantItem(compact ? 130 : 170).Column(c =>
                {
                    c.Item().AlignRight().Text(string.IsNullOrWhiteSpace(biz.Gstin)
                            ? "INVOICE"            // a non-GST business doesn't issue "tax invoices"
                            : "TAX INVOICE")
                        .FontSize(compact ? 11 : 14).Bold().FontColor(Accent);
                    // The red stamp appears only for the Cancelled status and sits just under the
                    // title.
                    if (inv.Status == InvoiceStatus.Cancelled)
                        c.Item().AlignRight().Text("CANCELLED").FontSize(compact ? 10 : 12).Bold().FontColor(Colors.Red.Medium);
                    c.Item().AlignRight().PaddingTop(4).Text(t => { t.Span("Invoice No: ").FontColor(Muted); t.Span(inv.Number).SemiBold(); });
                    c.Item().AlignRight().Text(t => { t.Span("Date: ").FontColor(Muted); t.Span(Fmt.Date(inv.InvoiceDateUtc)); });
                });
            });
            col.Item().PaddingTop(6).LineHorizontal(1).LineColor(Accent);
        });
    }

    // ---------- body ----------

    private static void Body(IContainer container, Invoice inv, BusinessProfile biz, bool compact)
    {
        container.Column(col =>
        {
            // Spacing(8) puts 8pt between the parties row, the items table and the summary row.
            col.Spacing(8);

            col.Item().Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text("BILL TO").FontSize(7).SemiBold().FontColor(Muted);
                    c.Item().Text(inv.CustomerName).Bold();
                    if (!string.IsNullOrWhiteSpace(inv.CustomerAddress)) c.Item().Text(inv.CustomerAddress);
                    if (!string.IsNullOrWhiteSpace(inv.CustomerPhone)) c.Item().Text("Ph: " + inv.CustomerPhone);
                    if (!string.IsNullOrWhiteSpace(inv.CustomerGstin))
                        c.Item().Text(t => { t.Span("GSTIN: ").SemiBold(); t.Span(inv.CustomerGstin); });
                });
                row.RelativeItem().AlignRight().Column(c =>
                {
                    c.Item().AlignRight().Text("PLACE OF SUPPLY").FontSize(7).SemiBold().FontColor(Muted);
                    // When the state-name lookup returns null, a dash is printed in place of both
                    // the code and the name. Otherwise the text reads as the code, a dash, then
                    // the name.
                    var stateName = Gst.StateName(inv.PlaceOfSupplyStateCode);
                    c.Item().AlignRight().Text(stateName == null ? "-" : inv.PlaceOfSupplyStateCode + " - " + stateName);
                    if (inv.IsInterState) c.Item().AlignRight().Text("Inter-state supply (IGST)").FontColor(Muted);
                });
            });

            col.Item().Element(c => ItemsTable(c, inv, compact));

            col.Item().Row(row =>
            {
                // Left: tax summary, amount in words, bank, notes.
                row.RelativeItem().PaddingRight(12).Column(c =>
                {
                    c.Spacing(6);
                    // The tax summary appears only when TaxTotal is positive, so a zero-tax
                    // invoice has no empty rate table.
                    if (inv.TaxTotal > 0) c.Item().Element(x => TaxSummary(x, inv));

                    c.Item().Text(t =>
                    {
                        t.Span("Amount in words: ").SemiBold();
                        t.Span(AmountInWords.Rupees(inv.GrandTotal));
                    });

                    // The payment block appears when either value is present, and each of its two
                    // lines is then checked on its own.
                    if (!string.IsNullOrWhiteSpace(biz.BankDetails) || !string.IsNullOrWhiteSpace(biz.UpiId))
                        c.Item().Column(b =>
                        {
                            b.Item().Text("Payment details").SemiBold();
                            if (!string.IsNullOrWhiteSpace(biz.BankDetails)) b.Item().Text(biz.BankDetails);
                            if (!string.IsNullOrWhiteSpace(biz.UpiId)) b.Item().Text("UPI: " + biz.UpiId);
                        });

                    if (!string.IsNullOrWhiteSpace(inv.Notes))
                        c.Item().Text(t => { t.Span("Notes: ").SemiBold(); t.Span(inv.Notes); });

                    // The reason is printed only for a cancelled invoice that has a non-blank
                    // reason.
                    if (inv.Status == InvoiceStatus.Cancelled && !string.IsNullOrWhiteSpace(inv.CancelReason))
                        c.Item().Text("Cancelled: " + inv.CancelReason).FontColor(Colors.Red.Medium);
                });

                // Right: totals.
                row.ConstantItem(compact ? 150 : 200).Element(c => Totals(c, inv));
            });
        });
    }

    /// <summary>
    /// QuestPDF places table cells one after another, row by row, so the column definitions, the
    /// header cells and each line's body cells must stay in the same order and count. The single
    /// showDiscount flag controls all three places for the optional Disc column.
    /// </summary>
    private static void ItemsTable(IContainer container, Invoice inv, bool compact)
    {
        // A per-line Discount column is only shown when at least one line discounts —
        // otherwise a full-width column of zeros is just noise.
        var showDiscount = inv.Lines.Any(l => l.DiscountAmount > 0);

        container.Table(table =>
        {
            table.ColumnsDefinition(c =>
            {
                c.ConstantColumn(18);                       // #
                c.RelativeColumn(4);                        // Item
                c.ConstantColumn(compact ? 34 : 44);        // HSN
                c.ConstantColumn(compact ? 38 : 48);        // Qty
                c.ConstantColumn(compact ? 44 : 56);        // Rate
                // The Disc column sits between Rate and Taxable. The header and body cells are
                // added under the same flag at the same position, so every later cell stays in its
                // column.
                if (showDiscount) c.ConstantColumn(compact ? 30 : 36);
                c.ConstantColumn(compact ? 48 : 60);        // Taxable
                c.ConstantColumn(compact ? 28 : 34);        // GST %
                c.ConstantColumn(compact ? 50 : 64);        // Amount
            });

            table.Header(h =>
            {
                HeadCell(h.Cell(), "#");
                HeadCell(h.Cell(), "Item");
                HeadCell(h.Cell(), "HSN");
                HeadCell(h.Cell(), "Qty", right: true);
                HeadCell(h.Cell(), "Rate", right: true);
                if (showDiscount) HeadCell(h.Cell(), "Disc", right: true);
                HeadCell(h.Cell(), "Taxable", right: true);
                HeadCell(h.Cell(), "GST", right: true);
                HeadCell(h.Cell(), "Amount", right: true);
            });

            // Each line adds 8 cells, or 9 when showDiscount is true, which is exactly one table
            // row.
            foreach (var l in inv.Lines)
            {
                BodyCell(table.Cell(), l.LineNo.ToString(CultureInfo.InvariantCulture));
                BodyCell(table.Cell(), l.ProductName);
                // A null HSN becomes an empty string, which still takes up a cell, so the row does
                // not shift.
                BodyCell(table.Cell(), l.HsnCode ?? "");
                BodyCell(table.Cell(), Fmt.Qty(l.Quantity) + " " + l.Unit, right: true);
                BodyCell(table.Cell(), Fmt.Amount(l.Rate), right: true);
                if (showDiscount)
                    BodyCell(table.Cell(), l.DiscountPercent > 0 ? Fmt.Percent(l.DiscountPercent) : "", right: true);
                BodyCell(table.Cell(), Fmt.Amount(l.TaxableAmount), right: true);
                BodyCell(table.Cell(), Fmt.Percent(l.TaxRate), right: true);
                BodyCell(table.Cell(), Fmt.Amount(l.LineTotal), right: true);
            }
        });
    }

    /// <summary>
    /// Lines are grouped by their exact tax rate and sorted from the lowest rate up, giving one
    /// summary row per distinct rate. For example, lines at 5%, 18% and 5% give two rows: 5% first,
    /// adding up both 5% lines, then 18%.
    /// </summary>
    private static void TaxSummary(IContainer container, Invoice inv)
    {
        var groups = inv.Lines
            .GroupBy(l => l.TaxRate)
            .OrderBy(g => g.Key)
            .ToList();

        container.Table(table =>
        {
            table.ColumnsDefinition(c =>
            {
                // The fixed 40pt column holds the rate. There are 4 columns for inter-state supply
                // and 5 otherwise, and the header and each row must match this count.
                c.ConstantColumn(40);
                c.RelativeColumn();
                if (inv.IsInterState) c.RelativeColumn();
                else { c.RelativeColumn(); c.RelativeColumn(); }
                c.RelativeColumn();
            });

            table.Header(h =>
            {
                SummaryHead(h.Cell(), "GST");
                SummaryHead(h.Cell(), "Taxable");
                if (inv.IsInterState) SummaryHead(h.Cell(), "IGST");
                else { SummaryHead(h.Cell(), "CGST"); SummaryHead(h.Cell(), "SGST"); }
                SummaryHead(h.Cell(), "Total Tax");
            });

            foreach (var g in groups)
            {
                SummaryCell(table.Cell(), Fmt.Percent(g.Key));
                SummaryCell(table.Cell(), Fmt.Amount(g.Sum(l => l.TaxableAmount)));
                if (inv.IsInterState)
                    SummaryCell(table.Cell(), Fmt.Amount(g.Sum(l => l.IgstAmount)));
                else
                {
                    SummaryCell(table.Cell(), Fmt.Amount(g.Sum(l => l.CgstAmount)));
                    SummaryCell(table.Cell(), Fmt.Amount(g.Sum(l => l.SgstAmount)));
                }
                // Total Tax adds up each line's TaxAmount directly rather than the IGST or
                // CGST/SGST cells shown beside it.
                SummaryCell(table.Cell(), Fmt.Amount(g.Sum(l => l.TaxAmount)));
            }
        });
    }

    /// <summary>
    /// The rows run from top to bottom as discount, taxable amount, tax, round off, grand total,
    /// then payments and balance.
    /// </summary>
    private static void Totals(IContainer container, Invoice inv)
    {
        container.Column(c =>
        {
            // The discount row appears only when it is positive, and it is shown with a leading
            // minus.
            if (inv.DiscountTotal > 0) KeyValue(c, "Total discount", "-" + Fmt.Amount(inv.DiscountTotal), muted: true);
            KeyValue(c, "Taxable amount", Fmt.Amount(inv.TaxableTotal));

            if (inv.IsInterState) KeyValue(c, "IGST", Fmt.Amount(inv.IgstTotal));
            else
            {
                KeyValue(c, "CGST", Fmt.Amount(inv.CgstTotal));
                KeyValue(c, "SGST", Fmt.Amount(inv.SgstTotal));
            }

            // A zero round-off hides the row. Only a positive value gets an explicit plus sign
            // prepended; a negative one is passed to Fmt.Amount unchanged.
            if (inv.RoundOff != 0) KeyValue(c, "Round off", (inv.RoundOff > 0 ? "+" : "") + Fmt.Amount(inv.RoundOff));

            c.Item().PaddingTop(4).Background(Colors.Blue.Lighten5).Padding(5).Row(r =>
            {
                r.RelativeItem().Text("Grand Total").Bold().FontSize(11);
                r.AutoItem().Text(Fmt.Rupees(inv.GrandTotal)).Bold().FontSize(11);
            });

            // A cancelled invoice shows neither payments nor balance, so its totals end at the
            // grand total.
            if (inv.Status != InvoiceStatus.Cancelled)
            {
                // One row is added per payment, in the order Payments yields them, labelled with
                // the payment mode.
                foreach (var p in inv.Payments)
                    KeyValue(c, "Paid (" + Fmt.Mode(p.Mode) + ")", Fmt.Amount(p.Amount));
                // A balance due appears only when it is positive, so a fully paid or overpaid
                // invoice shows no balance row.
                if (inv.Balance > 0) KeyValue(c, "Balance due", Fmt.Rupees(inv.Balance), bold: true);
            }
        });
    }

    private static void Footer(IContainer container, BusinessProfile biz)
    {
        container.Column(col =>
        {
            col.Item().Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    if (!string.IsNullOrWhiteSpace(biz.TermsAndConditions))
                    {
                        c.Item().Text("Terms & Conditions").SemiBold().FontSize(7.5f);
                        c.Item().Text(biz.TermsAndConditions).FontSize(7).FontColor(Muted);
                    }
                });
                // The signature block has a fixed 160pt width, and the terms take the remaining
                // width on the left.
                row.ConstantItem(160).Column(c =>
                {
                    c.Item().AlignRight().Text("For " + (string.IsNullOrWhiteSpace(biz.Name) ? "the business" : biz.Name)).SemiBold();
                    // The empty 28pt item leaves room for a handwritten signature between the two
                    // lines.
                    c.Item().Height(28);
                    c.Item().AlignRight().Text("Authorised Signatory").FontColor(Muted);
                });
            });

            col.Item().PaddingTop(6).AlignCenter().Text(t =>
            {
                // The default style set here applies to every span in this text block, including
                // the page numbers.
                t.DefaultTextStyle(s => s.FontSize(7).FontColor(Muted));
                t.Span("This is a computer generated invoice.  Page ");
                // QuestPDF fills in the current page number and the total page count when it
                // renders each page.
                t.CurrentPageNumber();
                t.Span(" of ");
                t.TotalPages();
            });
        });
    }

    // ---------- cells ----------

    internal static void HeadCell(IContainer c, string text, bool right = false)
    {
        // Header cells have a light grey background and semi-bold text. Numeric columns pass
        // right: true so the heading lines up with its figures.
        var cell = c.Background(Colors.Grey.Lighten3).PaddingVertical(4).PaddingHorizontal(3);
        var t = right ? cell.AlignRight() : cell;
        t.Text(text).SemiBold();
    }

    internal static void BodyCell(IContainer c, string text, bool right = false)
    {
        // Each body cell gets a thin bottom border, which draws one row divider across the whole
        // table.
        var cell = c.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2)
                    .PaddingVertical(3).PaddingHorizontal(3);
        var t = right ? cell.AlignRight() : cell;
        t.Text(text);
    }

    /// <summary>
    /// Summary headings and cells are all right-aligned at 7pt, including the rate column, and each
    /// is boxed in a 0.5pt border.
    /// </summary>
    internal static void SummaryHead(IContainer c, string t)
        => c.Border(0.5f).BorderColor(Rule).Background(Colors.Grey.Lighten4).Padding(2).AlignRight().Text(t).FontSize(7).SemiBold();

    internal static void SummaryCell(IContainer c, string t)
        => c.Border(0.5f).BorderColor(Rule).Padding(2).AlignRight().Text(t).FontSize(7);

    /// <summary>
    /// The label fills the remaining width and the value sizes to its text on the right. The muted
    /// and bold options each style the label and the value together.
    /// </summary>
    internal static void KeyValue(ColumnDescriptor c, string label, string value, bool muted = false, bool bold = false)
        => c.Item().PaddingHorizontal(5).PaddingVertical(1.5f).Row(r =>
        {
            var l = r.RelativeItem().Text(label);
            var v = r.AutoItem().Text(value);
            if (muted) { l.FontColor(Muted); v.FontColor(Muted); }
            if (bold) { l.Bold(); v.Bold(); }
        });
}
