/*
 * Shows one invoice as rendered page images and lets the user print it or save it as a PDF in a
 * chosen format. LoadAsync must run first: it fetches the invoice and business profile, then sets
 * SelectedFormat to the saved default, and that property change starts the render through
 * OnSelectedFormatChanged. A version counter drops the pages of any render that a later format
 * change has overtaken. The print and save commands reuse the loaded invoice and the current
 * format, and both run through the dialog service.
 */
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using Billing.Application;
using Billing.Desktop.Localization;
using Billing.Desktop.Services;
using Billing.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Billing.Desktop.ViewModels;

public sealed partial class InvoicePreviewViewModel : ObservableObject
{
    /// <summary>Resolution at which the preview pages are rendered.</summary>
    private const int ScreenDpi = 120;

    private InvoicePrinter _printer;
    private SettingsService _settings;
    private DialogService _dialogs;
    private Invoice? _invoice;
    private BusinessProfile? _business;
    private int _renderVersion;

    [ObservableProperty] private string _title = "";
    [ObservableProperty] private double _zoom = 1.0;
    [ObservableProperty] private FormatOption? _selectedFormat;
    [ObservableProperty] private bool _isBusy;

    public IReadOnlyList<FormatOption> Formats => FormatOption.All;
    public ObservableCollection<BitmapSource> Pages { get; } = [];

    public InvoicePreviewViewModel(InvoicePrinter printer, SettingsService settings, DialogService dialogs)
    {
        _printer = printer;
        _settings = settings;
        _dialogs = dialogs;
    }

    /// <summary>Load the invoice and apply the saved default format (render happens automatically).</summary>
    public async Task LoadAsync(int invoiceId)
    {
        (_invoice, _business) = await _printer.LoadAsync(invoiceId);
        Title = _invoice.Number;
        var settings = await _settings.GetSettingsAsync();
        var preferred = settings.DefaultInvoiceFormat;
        // First throws when no entry in Formats matches the saved format; assigning a new value
        // here is what triggers the first render.
        SelectedFormat = Formats.First(f => f.Format == preferred);
    }

    /// <summary>Re-render when the format changes.</summary>
    async partial void OnSelectedFormatChanged(FormatOption? value)
    {
        if (value is null || _invoice is null || _business is null) return;

        // Each render takes a fresh number. For example, picking format A and then B gives
        // versions 1 and 2; if A finishes after B has started, 1 != 2 and A's pages are discarded.
        var version = ++_renderVersion;
        IsBusy = true;
        try
        {
            var pages = await _printer.RenderPagesAsync(_invoice, _business, value.Format, ScreenDpi);
            if (version != _renderVersion) return; // a newer format was picked meanwhile
            Pages.Clear();
            foreach (var page in pages) Pages.Add(page);
        }
        finally
        {
            // Runs on every exit, including a stale render or an exception.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Converts a size measured on pages rendered at 120 DPI into WPF units of 96 per inch; for
    /// example, 1200 px becomes 960.
    /// </summary>
    public static double ToScreen(double pixels)
    {
        return pixels * 96d / ScreenDpi;
    }

    [RelayCommand]
    private Task PrintAsync() => _dialogs.RunAsync(async () =>
    {
        if (_invoice is null || _business is null || SelectedFormat is null) return;
        await _printer.PrintAsync(_invoice, _business, SelectedFormat.Format);
    });

    [RelayCommand]
    private Task SavePdfAsync() => _dialogs.RunAsync(async () =>
    {
        if (_invoice is null || _business is null || SelectedFormat is null) return;
        // Slashes in the invoice number become hyphens in the suggested file name, so "INV/15"
        // becomes "INV-15.pdf".
        var path = _dialogs.SaveFile(_invoice.Number.Replace('/', '-') + ".pdf", @"PDF (*.pdf)|*.pdf");
        // A null path ends the command without saving.
        if (path is null) return;
        await _printer.SavePdfAsync(_invoice, _business, SelectedFormat.Format, path);
        _dialogs.Info(Tr.Format("SavedTo", path));
    });
}
