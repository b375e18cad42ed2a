/*
 * Keeps a searchable customer list and one editable customer. Changing the search text or the
 * inactive filter reloads the list through the dialog service. Picking a row loads a clone of that
 * customer into Editing, and New clears the selection and starts a blank customer. Save hands
 * Editing to CustomerService, reloads the list and reselects the saved record by Id. Every load
 * shares a counter, so only results from the most recent call reach the list.
 */
using System.Collections.ObjectModel;
using Billing.Application;
using Billing.Desktop.Localization;
using Billing.Desktop.Services;
using Billing.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Billing.Desktop.ViewModels;

/// <summary>Customer / party master.</summary>
public sealed partial class CustomersViewModel : PageViewModel
{
    public static IReadOnlyList<IndianState> States => Gst.States;

    private readonly CustomerService _customers;
    private readonly DialogService _dialogs;
    /// <summary>
    /// Raised at the start of each LoadAsync; a load whose number is no longer current drops its
    /// results.
    /// </summary>
    private int _loadVersion;

    public CustomersViewModel(CustomerService customers, DialogService dialogs)
    {
        _customers = customers;
        _dialogs = dialogs;
        Customers = new ObservableCollection<CustomerListItem>();
        // Editing is never null; a blank active customer has Id 0, which makes IsNew true.
        _editing = new Customer { IsActive = true };
        _summary = "";
    }

    public ObservableCollection<CustomerListItem> Customers { get; }

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private bool _includeInactive;

    [ObservableProperty]
    private CustomerListItem? _selectedCustomer;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNew))]
    [NotifyPropertyChangedFor(nameof(EditorTitle))]
    private Customer _editing;

    [ObservableProperty]
    private string _summary;

    public bool IsNew => Editing.Id == 0;

    public string EditorTitle => IsNew ? Tr.Get("Customers_New") : Tr.Get("Customers_Edit");

    public override async Task ActivateAsync()
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Taken before the await so the selection can be restored once the list is rebuilt.
        var selectedId = SelectedCustomer?.Customer.Id;
        // Typing "a" then "ab" starts loads 1 and 2; if load 1 returns last, 1 != 2 and it leaves
        // the list alone.
        var version = ++_loadVersion;
        var list = await _customers.ListWithOutstandingAsync(SearchText, IncludeInactive);

        // A newer search started while this one ran; let it fill the list.
        if (version != _loadVersion)
        {
            return;
        }

        Customers.Clear();
        foreach (var item in list)
        {
            Customers.Add(item);
        }

        if (selectedId is not null)
        {
            // If the customer no longer matches the filter, this yields null; Editing keeps its
            // values because the change handler ignores null.
            SelectedCustomer = Customers.FirstOrDefault(c => c.Customer.Id == selectedId);
        }

        Summary = Tr.Format("Customers_Summary", list.Count, list.Sum(c => c.Outstanding));
    }

    async partial void OnSearchTextChanged(string value)
    {
        await _dialogs.RunAsync(LoadAsync);
    }

    async partial void OnIncludeInactiveChanged(bool value)
    {
        await _dialogs.RunAsync(LoadAsync);
    }

    partial void OnSelectedCustomerChanged(CustomerListItem? value)
    {
        if (value is not null)
        {
            // The editor works on the object Clone returns, not on the list item itself.
            Editing = value.Customer.Clone();
        }
    }

    [RelayCommand]
    private void New()
    {
        // The change handler ignores null, so the editor is reset explicitly on the next line.
        SelectedCustomer = null;
        Editing = new Customer { IsActive = true };
    }

    [RelayCommand]
    private Task SaveAsync()
    {
        return _dialogs.RunAsync(async () =>
        {
            var saved = await _customers.SaveAsync(Editing);
            await LoadAsync();
            // A customer that falls outside the current filter finds no row, and New then resets
            // the editor.
            SelectedCustomer = Customers.FirstOrDefault(c => c.Customer.Id == saved.Id);
            if (SelectedCustomer is null)
            {
                New();
            }
        });
    }
}
