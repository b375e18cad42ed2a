/*
 * Turns an invoice and business profile into a PDF or PNG page images by choosing a QuestPDF
 * layout from the requested format. Fmt holds the en-IN number, date, payment-mode, address and
 * contact formatting the layouts share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Billing.Application;
using Billing.Domain;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Billing.Infrastructure.Documents;

public sealed class InvoiceDocumentService : IInvoiceDocumentService
{
    /// <summary>
    /// The static constructor runs before any document is built, so fonts are registered before the
    /// first render.
    /// </summary>
    static InvoiceDocumentService() => FontSetup.EnsureRegistered();

    public byte[] GeneratePdf(Invoice invoice, BusinessProfile business, InvoiceFormat format)
        => Build(invoice, business, format).GeneratePdf();

    /// <summary>
    /// The dpi value is passed to QuestPDF unchecked. The result holds one PNG per rendered page.
    /// </summary>
    public IReadOnlyList<byte[]> GenerateImages(Invoice invoice, BusinessProfile business, InvoiceFormat format, int dpi)
        => Build(invoice, business, format).GenerateImages(new ImageGenerationSettings { RasterDpi = dpi, ImageFormat = ImageFormat.Png }).ToList();

    /// <summary>
    /// A4 and A5 both use the tax-invoice layout, and only A5 is compact. The thermal formats
    /// differ only in receipt width. An undefined enum value throws.
    /// </summary>
    private static Document Build(Invoice invoice, BusinessProfile business, InvoiceFormat format) => format switch
    {
        InvoiceFormat.A4 => TaxInvoiceLayout.Create(invoice, business, PageSizes.A4, compact: false),
        InvoiceFormat.A5 => TaxInvoiceLayout.Create(invoice, business, PageSizes.A5, compact: true),
        InvoiceFormat.Thermal80mm => ReceiptLayout.Create(invoice, business, widthMm: 80),
        InvoiceFormat.Thermal58mm => ReceiptLayout.Create(invoice, business, widthMm: 58),
        _ => throw new ArgumentOutOfRangeException(nameof(format))
    };
}

internal static class Fmt
{
    /// <summary>
    /// With en-IN grouping, Amount(1234567.5m) gives "12,34,567.50".
    /// </summary>
    private static readonly System.Globalization.CultureInfo India =
        System.Globalization.CultureInfo.GetCultureInfo("en-IN");

    public static string Amount(decimal v) => v.ToString("N2", India);
    public static string Rupees(decimal v) => "₹" + Amount(v);
    /// <summary>
    /// Up to three decimals are kept and trailing zeros are dropped, so 2.500 gives "2.5" and 3
    /// gives "3".
    /// </summary>
    public static string Qty(decimal v) => v.ToString("0.###", India);
    public static string Percent(decimal v) => v.ToString("0.##", India) + "%";
    public static string Date(DateTime utc) => utc.ToLocalTime().ToString("dd-MM-yyyy hh:mm tt", India);

    public static string Mode(PaymentMode m) => m switch
    {
        PaymentMode.Upi => "UPI",
        PaymentMode.BankTransfer => "Bank",
        _ => m.ToString()
    };

    public static IEnumerable<string> AddressLines(BusinessProfile b)
    {
        if (!string.IsNullOrWhiteSpace(b.AddressLine1)) yield return b.AddressLine1!;
        if (!string.IsNullOrWhiteSpace(b.AddressLine2)) yield return b.AddressLine2!;
        // City and pincode are joined by " - ", and that is then joined to the state name by ", ".
        // Blank parts are left out, and the line is skipped when all of them are blank.
        var cityState = string.Join(" - ", new[] { b.City, b.Pincode }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var state = Gst.StateName(b.StateCode);
        var line = string.Join(", ", new[] { cityState, state }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (line.Length > 0) yield return line;
    }

    public static string? Contact(BusinessProfile b)
    {
        // Returns null when both phone and email are missing or blank.
        var parts = new[] { b.Phone is null ? null : "Ph: " + b.Phone, b.Email }.Where(s => !string.IsNullOrWhiteSpace(s));
        var s = string.Join("  |  ", parts);
        return s.Length > 0 ? s : null;
    }

    /// <summary>
    /// An invoice counts as walk-in only if it has no customer id and its name equals the walk-in
    /// constant.
    /// </summary>
    public static bool IsWalkIn(Invoice i) => !i.CustomerId.HasValue && i.CustomerName == InvoiceService.WalkInCustomerName;
}
