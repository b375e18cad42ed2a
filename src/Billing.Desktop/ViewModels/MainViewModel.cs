/*
 * Drives the main window's navigation over a fixed list of six pages. Choosing a page, whether by
 * startup logic, the Navigate command or NavigateTo, sets SelectedPage. The generated change hook
 * then resolves that page's view model from the service provider, makes it CurrentPage and starts
 * its activation. InitializeAsync reads the business profile to fill BusinessName and pick the
 * first page.
 */
using System.Collections.Generic;
using System.Globalization;
using Billing.Application;
using Billing.Desktop.Localization;
using Billing.Desktop.Services;
using Billing.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;

namespace Billing.Desktop.ViewModels;

/// <summary>
/// PageType is a view model type, resolved from the service provider on selection, not a view type.
/// </summary>
public sealed record NavPage(string Title, SymbolRegular Icon, string Shortcut, Type PageType);

public sealed partial class MainViewModel : ObservableObject
{
    private readonly IServiceProvider _services;
    private readonly SettingsService _settings;
    private readonly DialogService _dialogs;

    public MainViewModel(IServiceProvider services, SettingsService settings, DialogService dialogs)
    {
        _services = services;
        _settings = settings;
        _dialogs = dialogs;

        // Code elsewhere in this class indexes this list by position (5 = settings, 1 = new bill),
        // so reordering entries changes those targets.
        Pages =
        [
            new NavPage(Tr.Get("Nav_Dashboard"), SymbolRegular.Home24, "Ctrl+1", typeof(DashboardViewModel)),
            new NavPage(Tr.Get("Nav_NewBill"), SymbolRegular.Receipt24, "Ctrl+2", typeof(PosViewModel)),
            new NavPage(Tr.Get("Nav_Invoices"), SymbolRegular.DocumentTable24, "Ctrl+3", typeof(InvoicesViewModel)),
            new NavPage(Tr.Get("Nav_Products"), SymbolRegular.Box24, "Ctrl+4", typeof(ProductsViewModel)),
            new NavPage(Tr.Get("Nav_Customers"), SymbolRegular.People24, "Ctrl+5", typeof(CustomersViewModel)),
            new NavPage(Tr.Get("Nav_Settings"), SymbolRegular.Settings24, "Ctrl+6", typeof(SettingsViewModel)),
        ];
    }

    public IReadOnlyList<NavPage> Pages { get; }

    [ObservableProperty] private NavPage? selectedPage;
    [ObservableProperty] private PageViewModel? currentPage;
    [ObservableProperty] private string businessName = "";

    public async Task InitializeAsync()
    {
        var profile = await _settings.GetProfileAsync();
        BusinessName = profile.Name;

        // First run: land on the settings page so the profile gets set up.
        if (!profile.IsConfigured)
        {
            // An unconfigured profile opens Pages[5], the settings entry.
            SelectedPage = Pages[5];
            _dialogs.Info(Tr.Get("Welcome_SetupFirst"));
        }
        else
        {
            SelectedPage = Pages[1];
        }
    }

    /// <summary>
    /// Re-reads the profile only to update BusinessName; the selected page is left unchanged.
    /// </summary>
    public async Task RefreshBusinessNameAsync()
    {
        var profile = await _settings.GetProfileAsync();
        BusinessName = profile.Name;
    }

    /// <summary>Navigates to the page hosting the given view model type.</summary>
    public void NavigateTo<T>() where T : PageViewModel
        => SelectedPage = Pages.First(p => p.PageType == typeof(T));

    /// <summary>
    /// The index arrives as a string and is parsed with the invariant culture, so "2" selects
    /// Invoices. Non-numeric text throws a FormatException, and an out-of-range value throws an
    /// ArgumentOutOfRangeException.
    /// </summary>
    [RelayCommand]
    private void Navigate(string index) => SelectedPage = Pages[int.Parse(index, CultureInfo.InvariantCulture)];

    partial void OnSelectedPageChanged(NavPage? value)
    {
        if (value is null) return;
        // The page is resolved on every selection; the cast throws if the registered type is not a
        // PageViewModel.
        var page = (PageViewModel)_services.GetRequiredService(value.PageType);
        CurrentPage = page;
        // Activation is passed to the dialog service and not awaited, so the new page becomes
        // current before ActivateAsync finishes.
        _ = _dialogs.RunAsync(page.ActivateAsync);
    }
}
