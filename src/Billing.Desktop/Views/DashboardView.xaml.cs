/*
 * Code-behind that only loads the dashboard page's XAML layout.
 */
using System.Windows.Controls;

namespace Billing.Desktop.Views;

public partial class DashboardView : UserControl
{
    public DashboardView() => InitializeComponent();
}
