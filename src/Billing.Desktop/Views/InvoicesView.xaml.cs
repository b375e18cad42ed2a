/*
 * Code-behind that only loads the invoices page's XAML layout.
 */
using System.Windows.Controls;

namespace Billing.Desktop.Views;

public partial class InvoicesView : UserControl
{
    public InvoicesView() => InitializeComponent();
}
