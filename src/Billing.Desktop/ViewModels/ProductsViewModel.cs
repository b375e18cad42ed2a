/*
 * Keeps a searchable product list, the category names and one editable product, plus the opening
 * stock for new items. Changing the search text or the inactive filter reloads the list through
 * the dialog service, discarding any load overtaken by a newer one. Selecting a row copies it into
 * the editor with its category name. Save sends the editor, category text and opening stock to
 * ProductService and then reselects by Id. AdjustStock asks for a quantity and a reason, calls the
 * service, reloads, and refreshes the editor from the reselected product.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Billing.Application;
using Billing.Desktop.Localization;
using Billing.Desktop.Services;
using Billing.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Billing.Desktop.ViewModels;

/// <summary>Product master with manual stock adjustment.</summary>
public sealed partial class ProductsViewModel : PageViewModel
{
    public static IReadOnlyList<string> Units { get; } =
        ["PCS", "KG", "G", "LTR", "ML", "BOX", "PKT", "DOZ", "MTR", "SET", "PAIR", "BAG", "BTL", "NOS"];

    public static IReadOnlyList<decimal> TaxRates => Gst.CommonRates;

    private readonly ProductService _products;
    private readonly DialogService _dialogs;
    /// <summary>
    /// Raised by each LoadAsync; a load that finishes after a newer one has started returns without
    /// touching the lists.
    /// </summary>
    private int _loadVersion;

    public ProductsViewModel(ProductService products, DialogService dialogs)
    {
        _products = products;
        _dialogs = dialogs;
        Products = new ObservableCollection<Product>();
        Categories = new ObservableCollection<string>();
        // Uses the defaults in NewProduct, with Id 0, so the editor opens in new-product mode.
        _editing = NewProduct();
        _summary = "";
    }

    public ObservableCollection<Product> Products { get; }

    public ObservableCollection<string> Categories { get; }

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private bool _includeInactive;

    [ObservableProperty]
    private Product? _selectedProduct;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNew))]
    [NotifyPropertyChangedFor(nameof(EditorTitle))]
    private Product _editing;

    [ObservableProperty]
    private string? _editingCategory;

    [ObservableProperty]
    private decimal _openingStock;

    [ObservableProperty]
    private string _summary;

    public bool IsNew => Editing.Id == 0;

    public string EditorTitle => IsNew ? Tr.Get("Products_New") : Tr.Get("Products_Edit");

    public override async Task ActivateAsync()
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Saved before the await so the same product can be reselected after the list is rebuilt.
        var selectedId = SelectedProduct?.Id;
        var version = ++_loadVersion;
        var list = await _products.SearchAsync(SearchText, IncludeInactive, 1000);

        // A newer search started while this one ran; let it fill the list.
        if (version != _loadVersion)
        {
            return;
        }

        Products.Clear();
        foreach (var product in list)
        {
            Products.Add(product);
        }

        if (selectedId is not null)
        {
            SelectedProduct = Products.FirstOrDefault(p => p.Id == selectedId);
        }

        // Categories are reloaded on every list load, so names added by a save appear in the
        // picker.
        var categories = await _products.GetCategoryNamesAsync();
        Categories.Clear();
        foreach (var c in categories)
        {
            Categories.Add(c);
        }

        // The values are product count, low-stock count and stock value. For example, 5 units at
        // purchase price 20 plus a tracked item at -2 gives 100, because only tracked products
        // with positive stock count.
        Summary = Tr.Format(
            "Products_Summary",
            list.Count,
            list.Count(p => p.IsLowStock),
            list.Where(p => p.TrackStock && p.CurrentStock > 0).Sum(p => p.CurrentStock * p.PurchasePrice));
    }

    async partial void OnSearchTextChanged(string value)
    {
        await _dialogs.RunAsync(LoadAsync);
    }

    async partial void OnIncludeInactiveChanged(bool value)
    {
        await _dialogs.RunAsync(LoadAsync);
    }

    partial void OnSelectedProductChanged(Product? value)
    {
        if (value is null)
        {
            return;
        }

        Editing = value.Clone();
        EditingCategory = value.Category?.Name;
        // Opening stock only applies to new products, so selecting an existing one clears it.
        OpeningStock = 0;
    }

    [RelayCommand]
    private void New()
    {
        SelectedProduct = null;
        Editing = NewProduct();
        EditingCategory = null;
        OpeningStock = 0;
    }

    [RelayCommand]
    private Task SaveAsync()
    {
        return _dialogs.RunAsync(async () =>
        {
            // Existing products always send 0 here; their stock changes only through AdjustStock.
            var saved = await _products.SaveAsync(Editing, EditingCategory, IsNew ? OpeningStock : 0);
            await LoadAsync();
            SelectedProduct = Products.FirstOrDefault(p => p.Id == saved.Id);
            if (SelectedProduct is null)
            {
                New();
            }
        });
    }

    [RelayCommand]
    private Task AdjustStockAsync()
    {
        return _dialogs.RunAsync(async () =>
        {
            // An adjustment needs a saved Id, so an unsaved product is skipped.
            if (IsNew)
            {
                return;
            }

            var qtyText = _dialogs.Prompt(Tr.Get("Products_AdjustStock"),
                Tr.Format("Products_AdjustStockPrompt", Editing.Name, Editing.CurrentStock));
            // A cancelled prompt (null) or a blank answer ends the command without change.
            if (string.IsNullOrWhiteSpace(qtyText))
            {
                return;
            }

            // Parsed with the invariant culture, so "-3" and "1,000.5" are read as numbers
            // whatever the user's locale.
            if (!decimal.TryParse(qtyText, NumberStyles.Number, CultureInfo.InvariantCulture, out var qty))
            {
                throw new BusinessRuleException(Tr.Get("InvalidNumber"));
            }

            // Cancelling the reason prompt still applies the adjustment, with an empty reason.
            var reason = _dialogs.Prompt(Tr.Get("Products_AdjustStock"), Tr.Get("Products_AdjustReason")) ?? "";
            await _products.AdjustStockAsync(Editing.Id, qty, reason);
            await LoadAsync();
            // Reloads the editor from the reselected product; if it dropped out of the filter, the
            // value is null and the editor stays as it was.
            OnSelectedProductChanged(SelectedProduct); // refresh editor stock display
        });
    }

    /// <summary>
    /// The defaults are unit PCS, an 18 rate with tax included in the price, stock tracking on, and
    /// active.
    /// </summary>
    private static Product NewProduct() => new()
    {
        Unit = "PCS",
        TaxRate = 18,
        PriceIncludesTax = true,
        TrackStock = true,
        IsActive = true,
    };
}
