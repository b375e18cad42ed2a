/*
 * Code-behind that only loads the main window's XAML layout.
 */
using System.Windows;

namespace Billing.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
