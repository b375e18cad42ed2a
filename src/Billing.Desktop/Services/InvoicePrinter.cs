/*
 * Turns invoices into page images, PDF files or print jobs, leaving page layout to the document
 * service. Printing first loads the settings to pick the format and that format's preferred
 * printer. It shows a print dialog only when the settings ask for it or that printer cannot be
 * found. Pages are rendered as PNG images at the format's DPI on a background thread, then each is
 * wrapped in a fixed page scaled back to WPF's 96-per-inch units. Printer names come from the
 * local print server, and a print-system failure falls back to an empty list or to the dialog.
 */
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using Billing.Application;
using Billing.Domain;

namespace Billing.Desktop.Services;

/// <summary>Previews, exports and prints invoices in A4 or thermal receipt formats.</summary>
public sealed class InvoicePrinter
{
    public static bool IsThermal(InvoiceFormat f) => f is InvoiceFormat.Thermal80mm or InvoiceFormat.Thermal58mm;

    // A4 at 300 DPI; thermal receipts at 203 DPI.
    public static int PrintDpi(InvoiceFormat f) => IsThermal(f) ? 203 : 300;

    private readonly InvoiceService _invoices;
    private readonly SettingsService _settings;
    private readonly IInvoiceDocumentService _documents;

    public InvoicePrinter(InvoiceService invoices, SettingsService settings, IInvoiceDocumentService documents)
    {
        _invoices = invoices;
        _settings = settings;
        _documents = documents;
    }

    /// <summary>Loads an invoice with its lines and the current business profile for preview/print.</summary>
    public async Task<(Invoice Invoice, BusinessProfile Business)> LoadAsync(int invoiceId)
    {
        // A missing invoice becomes a BusinessRuleException, so DialogService.RunAsync shows its
        // message instead of logging it as unexpected.
        var invoice = await _invoices.GetAsync(invoiceId) ?? throw new BusinessRuleException("Invoice not found.");
        var business = await _settings.GetProfileAsync();
        return (invoice, business);
    }

    /// <summary>Renders one bitmap per page at the given DPI.</summary>
    public async Task<IReadOnlyList<BitmapSource>> RenderPagesAsync(Invoice invoice, BusinessProfile business, InvoiceFormat format, int dpi)
    {
        // Generation runs on a thread-pool thread, and the PNG bytes are converted to bitmaps
        // after the await.
        var images = await Task.Run(() => _documents.GenerateImages(invoice, business, format, dpi));
        return images.Select(ToBitmap).ToList();
    }

    /// <summary>Exports the invoice as a PDF file in the given format.</summary>
    public async Task SavePdfAsync(Invoice invoice, BusinessProfile business, InvoiceFormat format, string path)
    {
        var bytes = await Task.Run(() => _documents.GeneratePdf(invoice, business, format));
        // WriteAllBytesAsync replaces any existing file at the path.
        await File.WriteAllBytesAsync(path, bytes);
    }

    /// <summary>Loads an invoice by id and prints it.</summary>
    public async Task<bool> PrintAsync(int invoiceId, InvoiceFormat? format = null)
    {
        var (invoice, business) = await LoadAsync(invoiceId);
        return await PrintAsync(invoice, business, format);
    }

    /// <summary>Prints using the format's default printer from settings; true if a print job was sent.</summary>
    public async Task<bool> PrintAsync(Invoice invoice, BusinessProfile business, InvoiceFormat? format = null)
    {
        var settings = await _settings.GetSettingsAsync();
        // An explicit format wins over the saved default. Thermal formats then go to the receipt
        // printer, and A4 goes to the A4 printer.
        var f = format ?? settings.DefaultInvoiceFormat;
        var preferred = IsThermal(f) ? settings.ReceiptPrinterName : settings.A4PrinterName;

        var dialog = new PrintDialog();
        var queue = FindQueue(preferred);
        if (queue is not null) dialog.PrintQueue = queue;
        // The dialog is skipped only when the settings hide it and the preferred queue was found.
        // Cancelling it returns false without printing anything.
        if (settings.ShowPrintDialog || queue is null)
        {
            if (dialog.ShowDialog() != true) return false;
        }
        if (dialog.PrintTicket is { } ticket)
            ticket.CopyCount = Math.Max(settings.PrintCopies, ticket.CopyCount ?? 1);

        var dpi = PrintDpi(f);
        var images = await RenderPagesAsync(invoice, business, f, dpi);
        var document = new FixedDocument();
        foreach (var image in images)
        {
            // Converts pixels to 96-per-inch units so the image prints at physical size. For
            // example, a 2480-pixel-wide A4 page at 300 DPI becomes 2480 × 96 / 300 = 793.6 units,
            // which is 8.27 inches.
            var width = image.PixelWidth * 96.0 / dpi;
            var height = image.PixelHeight * 96.0 / dpi;
            var page = new FixedPage { Width = width, Height = height };
            page.Children.Add(new Image { Source = image, Width = width, Height = height });
            var content = new PageContent();
            ((IAddChild)content).AddChild(page);
            document.Pages.Add(content);
            // PageSize is set again on every pass, so the paginator ends up with the last page's
            // size.
            document.DocumentPaginator.PageSize = new Size(width, height);
        }

        // The job name shown in the print queue carries the invoice number.
        dialog.PrintDocument(document.DocumentPaginator, $"Invoice {invoice.Number}");
        return true;
    }

    /// <summary>Local printer queue names for the settings dropdowns.</summary>
    public static IReadOnlyList<string> InstalledPrinters()
    {
        try
        {
            // Lists local and connected network queues by full name in sorted order; a
            // print-system failure yields an empty list instead of an exception.
            using var server = new LocalPrintServer();
            return server.GetPrintQueues(new[]
            {
                EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections,
            }).Select(q => q.FullName).OrderBy(n => n).ToList();
        }
        catch (PrintSystemException)
        {
            return [];
        }
    }

    private static PrintQueue? FindQueue(string? name)
    {
        // A blank name never matches. Otherwise names are compared by full name ignoring case, and
        // null sends printing through the dialog.
        if (string.IsNullOrWhiteSpace(name)) return null;
        try
        {
            using var server = new LocalPrintServer();
            return server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                .FirstOrDefault(q => string.Equals(q.FullName, name, StringComparison.OrdinalIgnoreCase));
        }
        catch (PrintSystemException)
        {
            return null;
        }
    }

    private static BitmapSource ToBitmap(byte[] png)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole stream during EndInit. Freeze then makes the bitmap immutable
        // so it can be used across threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png);
        image.EndInit();
        image.Freeze();
        return image;
    }
}
