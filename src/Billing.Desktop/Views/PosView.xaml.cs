/*
 * Code-behind for the point-of-sale screen that turns keyboard and mouse input into calls on its
 * PosViewModel. It follows the current view model through DataContextChanged and connects
 * FocusSearch to that model's focus request. Key handlers on the product search and customer boxes
 * move the list selection, add products and pick customers. A preview handler on the view maps
 * function keys and Alt shortcuts to focus moves, saving and starting a new bill.
 */
using System.Windows;
using System.Windows.Input;
using Billing.Desktop.ViewModels;

namespace Billing.Desktop.Views;

public partial class PosView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Null whenever the DataContext is not a PosViewModel, so handlers check it before use.
    /// </summary>
    private PosViewModel? _vm;

    public PosView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            // Detach from the previous model first so that model can no longer move focus in this
            // view.
            if (_vm is not null) _vm.FocusSearchRequested -= FocusSearch;
            _vm = e.NewValue as PosViewModel;
            if (_vm is not null) _vm.FocusSearchRequested += FocusSearch;
        };
        Loaded += (_, _) => FocusSearch();
        Unloaded += (_, _) => { if (_vm is not null) _vm.FocusSearchRequested -= FocusSearch; };
    }

    /// <summary>
    /// Queued on the dispatcher at Input priority instead of run inline, so focus moves after the
    /// current event handler returns; both logical and keyboard focus are set.
    /// </summary>
    private void FocusSearch() =>
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            SearchBox.Focus();
            Keyboard.Focus(SearchBox);
        });

    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (_vm is null) return;
        switch (e.Key)
        {
            case Key.Enter:
                _vm.AddFromSearchAsync(SearchBox.Text);
                e.Handled = true;
                break;
            case Key.Down:
                _vm.MoveSearchSelection(1);
                // Keeps the newly highlighted result visible in the list.
                SearchResultsList.ScrollIntoView(SearchResultsList.SelectedItem);
                e.Handled = true;
                break;
            case Key.Up:
                _vm.MoveSearchSelection(-1);
                SearchResultsList.ScrollIntoView(SearchResultsList.SelectedItem);
                e.Handled = true;
                break;
            // Escape is taken here only when there is a search to close; the view-level Escape
            // rule checks the same state, so it does not also start a new bill.
            case Key.Escape when _vm.IsSearchOpen || SearchBox.Text.Length > 0:
                _vm.CloseSearch();
                e.Handled = true;
                break;
        }
    }

    private void OnSearchResultClicked(object sender, MouseButtonEventArgs e) =>
        _vm?.AddSelectedSearchResult();

    private void OnCustomerKeyDown(object sender, KeyEventArgs e)
    {
        if (_vm is null) return;
        switch (e.Key)
        {
            case Key.Down:
                _vm.MoveCustomerSelection(1);
                e.Handled = true;
                break;
            case Key.Up:
                _vm.MoveCustomerSelection(-1);
                e.Handled = true;
                break;
            // This guarded case must come before the plain Enter case: with the list open, Enter
            // picks a customer, otherwise it moves on to product search.
            case Key.Enter when _vm.IsCustomerSearchOpen:
                _vm.PickCustomer(_vm.SelectedCustomerResult);
                e.Handled = true;
                break;
            case Key.Enter:
                FocusSearch();
                e.Handled = true;
                break;
            case Key.Escape when _vm.IsCustomerSearchOpen:
                _vm.IsCustomerSearchOpen = false;
                e.Handled = true;
                break;
        }
    }

    private void OnCustomerResultClicked(object sender, MouseButtonEventArgs e) =>
        _vm?.PickCustomer(_vm.SelectedCustomerResult);

    private void OnSaveClick(object sender, RoutedEventArgs e) => Save(false);
    private void OnSaveAndPrintClick(object sender, RoutedEventArgs e) => Save(true);

    private void Save(bool print)
    {
        if (_vm is null) return;
        LinesGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true); // pull in any in-progress cell edit
        var command = print ? _vm.SaveAndPrintCommand : _vm.SaveCommand;
        // A command that cannot run is ignored without any message.
        if (command.CanExecute(null)) command.Execute(null);
    }

    /// <summary>POS keyboard map: F2 search, F3 customer, F4 amount, F9 save (Alt+S),
    /// F10 save &amp; print (Alt+P), Esc new bill when no search is open or typed and no cell is being edited.</summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_vm is null) return;
        // Read once for the Alt shortcuts matched below.
        bool alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        switch (e.Key)
        {
            case Key.F2:
                FocusSearch();
                e.Handled = true;
                break;
            case Key.F3:
                CustomerBox.Focus();
                e.Handled = true;
                break;
            case Key.F4:
                AmountBox.Focus();
                AmountBox.SelectAll();
                e.Handled = true;
                break;
            case Key.F9:
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so Alt
            // shortcuts are matched there.
            case Key.System when alt && e.SystemKey == Key.S:
                Save(false);
                e.Handled = true;
                break;
            case Key.F10:
            // F10 on its own also arrives as Key.System, because Windows treats it as the menu
            // key.
            case Key.System when e.SystemKey == Key.F10:
            case Key.System when alt && e.SystemKey == Key.P:
                Save(true);
                e.Handled = true;
                break;
            // A new bill starts only when Escape has nothing else to close: no open product or
            // customer list, no typed text in a focused search box, and no grid cell being edited.
            case Key.Escape when !_vm.IsSearchOpen && !(SearchBox.IsKeyboardFocused && SearchBox.Text.Length > 0) && !_vm.IsCustomerSearchOpen && !IsEditingGrid():
                _vm.NewBillCommand.Execute(null);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// A focused TextBox inside the lines grid counts as an active cell edit.
    /// </summary>
    private bool IsEditingGrid() =>
        LinesGrid.IsKeyboardFocusWithin && Keyboard.FocusedElement is System.Windows.Controls.TextBox;
}
