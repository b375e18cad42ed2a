using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Billing.Desktop.ViewModels;

namespace Billing.Desktop.Views;

/// <summary>Preview of one invoice: format choice, zoom, the rendered pages, print and PDF export.</summary>
public partial class InvoicePreviewWindow : Window
{
    public InvoicePreviewWindow(InvoicePreviewViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>Shows each rendered page at its true size; zoom scales the whole list.</summary>
    private void OnPageLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is Image { DataContext: BitmapSource page } image)
        {
            image.Width = InvoicePreviewViewModel.ToScreen(page.PixelWidth);
            image.Height = InvoicePreviewViewModel.ToScreen(page.PixelHeight);
        }
    }
}
