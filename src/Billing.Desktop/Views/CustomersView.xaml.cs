/*
 * Code-behind that only loads the customers page's XAML layout.
 */
using System.Windows.Controls;

namespace Billing.Desktop.Views;

public partial class CustomersView : UserControl
{
    public CustomersView() => InitializeComponent();
}
