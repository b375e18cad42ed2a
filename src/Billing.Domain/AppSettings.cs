namespace Billing.Domain;

/// <summary>Printing, billing and backup preferences. A single row with Id 1.</summary>
public class AppSettings
{
    public int Id { get; set; }
    public InvoiceFormat DefaultInvoiceFormat { get; set; } = InvoiceFormat.A4;
    public string? A4PrinterName { get; set; }
    public string? ReceiptPrinterName { get; set; }
    public bool ShowPrintDialog { get; set; }
    public int PrintCopies { get; set; } = 1;
    public bool RoundOffTotals { get; set; } = true;
    public bool AllowNegativeStock { get; set; }
    public string? BackupFolder { get; set; }

    /// <summary>"en", "hi", or null to follow Windows.</summary>
    public string? UiLanguage { get; set; }
}
