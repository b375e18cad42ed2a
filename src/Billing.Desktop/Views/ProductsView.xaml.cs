/*
 * Code-behind for the products screen that only loads its XAML.
 */
using System.Windows.Controls;

namespace Billing.Desktop.Views;

public partial class ProductsView : UserControl
{
    public ProductsView() => InitializeComponent();
}
