/*
 * Prompt window that shows a title, a label and initial text; OK sets DialogResult, and Value
 * reads the box.
 */
using System.Windows;

namespace Billing.Desktop.Views;

/// <summary>One-line text prompt used by <see cref="Services.DialogService.Prompt"/>.</summary>
public partial class InputDialog : Window
{
    public InputDialog(string title, string label, string initial)
    {
        InitializeComponent();
        Title = title;
        LabelText.Text = label;
        ValueBox.Text = initial;
        // Focuses and selects all text on load, so typing replaces the initial value.
        Loaded += (_, _) =>
        {
            ValueBox.Focus();
            ValueBox.SelectAll();
        };
    }

    public string Value => ValueBox.Text;

    private void OnOkClick(object sender, RoutedEventArgs e) => DialogResult = true;
}
