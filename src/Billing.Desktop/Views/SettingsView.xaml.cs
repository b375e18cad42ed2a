/*
 * Code-behind for the settings screen that only loads its XAML.
 */
using System.Windows.Controls;

namespace Billing.Desktop.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}
