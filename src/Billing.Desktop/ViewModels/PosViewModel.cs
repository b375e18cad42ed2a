/*
 * Drives the point-of-sale page: product search builds editable bill lines, and the customer box
 * either links a saved customer or keeps typed text. Every edit to a line, the line list, the
 * customer or the bill discount runs Recalculate, which passes only valid lines to
 * InvoiceCalculator and copies the totals back into bound properties. The payment figures are
 * computed from GrandTotal and are raised by hand whenever it or the payment inputs change. Saving
 * sends the whole bill to InvoiceService, then resets it and prints if asked. Two version counters
 * discard search results that arrive after a newer query.
 */
using System.Collections.ObjectModel;
using Billing.Application;
using Billing.Desktop.Localization;
using Billing.Desktop.Services;
using Billing.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Billing.Desktop.ViewModels;

/// <summary>
/// A null Mode is the credit option: PaidAmount is then 0 and the saved invoice gets no payment.
/// </summary>
public sealed record PaymentOption(string Label, PaymentMode? Mode)
{
    public bool IsCredit => Mode is null;
}

/// <summary>Editable bill-line row.</summary>
public sealed partial class BillLineViewModel : ObservableObject
{
    /// <summary>
    /// Called after quantity, rate or discount changes; PosViewModel passes its Recalculate here.
    /// </summary>
    private readonly Action _changed;

    /// <summary>
    /// Copies the product's fields as they are when it is added, so the line does not follow later
    /// product edits. _changed is set first because assigning Rate and Quantity below already fires
    /// it.
    /// </summary>
    public BillLineViewModel(Product p, Action changed)
    {
        _changed = changed;
        ProductId = p.Id;
        Name = p.Name;
        HsnCode = p.HsnCode;
        Unit = p.Unit;
        TaxRate = p.TaxRate;
        PriceIncludesTax = p.PriceIncludesTax;
        TrackStock = p.TrackStock;
        AvailableStock = p.CurrentStock;
        Rate = p.SalePrice;
        Quantity = 1m;
    }

    public int ProductId { get; }
    public string Name { get; }
    public string HsnCode { get; }
    public string Unit { get; }
    public decimal TaxRate { get; }
    public bool PriceIncludesTax { get; }
    public bool TrackStock { get; }
    public decimal AvailableStock { get; }

    /// <summary>
    /// 1-based position in the bill, rewritten by OnLinesChanged after every add or remove.
    /// </summary>
    [ObservableProperty] private int index;
    [ObservableProperty] private decimal quantity;
    [ObservableProperty] private decimal rate;
    [ObservableProperty] private decimal discountPercent;
    /// <summary>
    /// Written by Recalculate; set to 0 while the line is invalid.
    /// </summary>
    [ObservableProperty] private decimal amount;

    /// <summary>
    /// Invalid lines are left out of the totals and set LineError, which blocks saving.
    /// </summary>
    public bool IsValid => Quantity > 0 && Rate >= 0 && DiscountPercent is >= 0 and <= 100;

    /// <summary>Live stock warning for the entered quantity.</summary>
    public bool IsStockShort => TrackStock && Quantity > AvailableStock;

    public BillLineRequest ToRequest() => new(ProductId, Name, HsnCode, Unit, Quantity, Rate, DiscountPercent, TaxRate, PriceIncludesTax);

    /// <summary>
    /// IsStockShort depends on Quantity, so it is raised here; rate and discount do not affect it.
    /// </summary>
    partial void OnQuantityChanged(decimal value)
    {
        OnPropertyChanged(nameof(IsStockShort));
        _changed();
    }

    partial void OnRateChanged(decimal value) => _changed();
    partial void OnDiscountPercentChanged(decimal value) => _changed();
}

public sealed partial class PosViewModel : PageViewModel
{
    private readonly ProductService _products;
    private readonly CustomerService _customers;
    private readonly InvoiceService _invoices;
    private readonly SettingsService _settings;
    private readonly InvoicePrinter _printer;
    private readonly DialogService _dialogs;

    /// <summary>
    /// Defaults until ActivateAsync loads the saved rows; the profile's state code decides intra-
    /// or inter-state tax.
    /// </summary>
    private BusinessProfile _profile = new();
    private AppSettings _appSettings = new();
    /// <summary>
    /// Each search takes a new value; a reply whose value is no longer current is thrown away.
    /// </summary>
    private int _searchVersion;
    private int _customerSearchVersion;
    /// <summary>
    /// True while code writes CustomerText, so OnCustomerTextChanged neither searches nor drops the
    /// linked customer.
    /// </summary>
    private bool _settingCustomerText;

    public PosViewModel(ProductService products, CustomerService customers, InvoiceService invoices,
        SettingsService settings, InvoicePrinter printer, DialogService dialogs)
    {
        _products = products;
        _customers = customers;
        _invoices = invoices;
        _settings = settings;
        _printer = printer;
        _dialogs = dialogs;

        // Labels are looked up once, here; the first option, cash, is the default and ResetBill
        // returns to it.
        PaymentOptions =
        [
            new(Tr.Get("Pay_Cash"), PaymentMode.Cash),
            new(Tr.Get("Pay_Upi"), PaymentMode.Upi),
            new(Tr.Get("Pay_Card"), PaymentMode.Card),
            new(Tr.Get("Pay_Credit"), null),
        ];
        SelectedPaymentOption = PaymentOptions[0];

        // Adding or removing a line renumbers the lines and recalculates the totals.
        Lines.CollectionChanged += OnLinesChanged;
    }

    public ObservableCollection<BillLineViewModel> Lines { get; } = new();
    public ObservableCollection<Product> SearchResults { get; } = new();
    public IReadOnlyList<PaymentOption> PaymentOptions { get; }

    /// <summary>Raised when the page wants keyboard focus back on the search box.</summary>
    public event Action? FocusSearchRequested;

    // ----- item search -----

    [ObservableProperty]
    private string searchText = "";

    [ObservableProperty]
    private bool isSearchOpen;

    [ObservableProperty]
    private Product? selectedSearchResult;

    // ----- customer -----

    [ObservableProperty]
    private string customerText = "";

    [ObservableProperty]
    private bool isCustomerSearchOpen;

    [ObservableProperty]
    private Customer? selectedCustomerResult;

    public ObservableCollection<Customer> CustomerResults { get; } = new();

    [ObservableProperty]
    private Customer? customer;

    [ObservableProperty]
    private BillLineViewModel? selectedLine;

    [ObservableProperty]
    private decimal billDiscountPercent;

    [ObservableProperty]
    private PaymentOption selectedPaymentOption = null!;

    [ObservableProperty]
    private decimal? amountReceived;

    [ObservableProperty]
    private string? notes;

    // ----- totals -----

    [ObservableProperty]
    private decimal itemCount;

    [ObservableProperty]
    private decimal totalQuantity;

    [ObservableProperty]
    private decimal discountTotal;

    [ObservableProperty]
    private decimal taxableTotal;

    [ObservableProperty]
    private decimal cgstTotal;

    [ObservableProperty]
    private decimal sgstTotal;

    [ObservableProperty]
    private decimal igstTotal;

    [ObservableProperty]
    private decimal roundOff;

    [ObservableProperty]
    private decimal grandTotal;

    [ObservableProperty]
    private bool isInterState;

    [ObservableProperty]
    private string? lineError;

    [ObservableProperty]
    private string? lastSavedMessage;

    /// <summary>
    /// Computed from Lines, so OnLinesChanged raises it by hand.
    /// </summary>
    public bool HasLines => Lines.Count > 0;

    /// <summary>Amount actually applied to the invoice — excess cash beyond the total is change handed back.</summary>
    public decimal PaidAmount =>
        SelectedPaymentOption.IsCredit ? 0 : Math.Min(AmountReceived ?? GrandTotal, GrandTotal);

    /// <summary>Change to hand back to the customer.</summary>
    public decimal ChangeDue =>
        !SelectedPaymentOption.IsCredit && AmountReceived is { } received && received > GrandTotal
            ? received - GrandTotal
            : 0;

    /// <summary>
    /// With GrandTotal 450: received 500 gives PaidAmount 450, ChangeDue 50, BalanceDue 0; received
    /// 300 gives 300, 0, 150; nothing entered counts as paid in full; credit gives 0, 0, 450.
    /// </summary>
    public decimal BalanceDue => GrandTotal - PaidAmount;

    /// <summary>
    /// Reloads profile and settings on every visit, so a changed state code or round-off setting
    /// takes effect before totals are recomputed.
    /// </summary>
    public override async Task ActivateAsync()
    {
        _profile = await _settings.GetProfileAsync();
        _appSettings = await _settings.GetSettingsAsync();
        Recalculate();
        FocusSearchRequested?.Invoke();
    }

    // ----- search box -----

    /// <summary>Up/Down arrow navigation through the dropdown.</summary>
    public void MoveSearchSelection(int delta)
    {
        if (!IsSearchOpen || SearchResults.Count == 0) return;
        // With no selection the index starts at -1, so Down selects the first item; the clamp
        // stops at either end, e.g. Down on the last of 5 stays on the 5th.
        var index = SelectedSearchResult is null ? -1 : SearchResults.IndexOf(SelectedSearchResult);
        SelectedSearchResult = SearchResults[Math.Clamp(index + delta, 0, SearchResults.Count - 1)];
    }

    /// <summary>
    /// Enter pressed in the search box. A barcode scan usually matches exactly, so we add straight away
    /// without making the cashier reach for the mouse. If the text is ambiguous the picker stays open.
    /// </summary>
    public Task AddFromSearchAsync(string typed) => _dialogs.RunAsync(async () =>
    {
        // Blank input does nothing.
        if (string.IsNullOrWhiteSpace(typed)) return;

        // An exact code match wins; otherwise the highlighted dropdown item is used, but only
        // while the dropdown is open.
        var product = await _products.FindByCodeAsync(typed)
                      ?? (IsSearchOpen ? SelectedSearchResult : null);

        if (product is null)
        {
            // Takes two so that exactly one match can be told apart from several; two matches
            // leave product null.
            var matches = await _products.SearchAsync(typed, take: 2);
            product = matches.Count == 1 ? matches[0] : null;
        }

        if (product is null)
        {
            // Reached both when nothing matches and when the text matches more than one product.
            _dialogs.Error(Tr.Format("Pos_ItemNotFound", typed));
            return;
        }

        AddProduct(product);
    });

    public void AddSelectedSearchResult()
    {
        // Does nothing when no result is selected.
        if (SelectedSearchResult is { } product) AddProduct(product);
    }

    private void AddProduct(Product product)
    {
        // Same product at the same effective rate merges into one line — matches what a cashier expects
        // when a customer hands over two identical items separately.
        var existing = Lines.FirstOrDefault(l =>
            l.ProductId == product.Id && l.Rate == product.SalePrice && l.DiscountPercent == 0);

        // A line with a changed rate or any discount is not merged; the product gets a new line
        // instead.
        if (existing is not null)
        {
            // Raising Quantity fires the line's callback, which recalculates.
            existing.Quantity += 1;
            SelectedLine = existing;
        }
        else
        {
            var line = new BillLineViewModel(product, Recalculate);
            Lines.Add(line);
            SelectedLine = line;
        }

        // Clears the search; LastSavedMessage is cleared because a new bill has begun.
        CloseSearch();
        LastSavedMessage = null;
    }

    public void CloseSearch()
    {
        // Bumping the version discards any search still in flight. The generated setter only
        // notifies when the value changes, so the extra notification re-syncs the box even when it
        // already holds "".
        _searchVersion++;
        SearchText = "";
        OnPropertyChanged(nameof(SearchText));
        SearchResults.Clear();
        IsSearchOpen = false;
        FocusSearchRequested?.Invoke();
    }

    [RelayCommand]
    private void RemoveLine(BillLineViewModel? line)
    {
        // A null line is ignored; removing one fires CollectionChanged, which renumbers and
        // recalculates.
        if (line is not null) Lines.Remove(line);
        FocusSearchRequested?.Invoke();
    }

    // ----- customer box -----

    public void MoveCustomerSelection(int delta)
    {
        if (!IsCustomerSearchOpen || CustomerResults.Count == 0) return;
        var index = SelectedCustomerResult is null ? -1 : CustomerResults.IndexOf(SelectedCustomerResult);
        // Same clamped stepping as MoveSearchSelection, over the customer results.
        SelectedCustomerResult = CustomerResults[Math.Clamp(index + delta, 0, CustomerResults.Count - 1)];
    }

    /// <summary>
    /// Setting Customer recalculates for the customer's state; SetCustomerText shows the name
    /// without starting a new search.
    /// </summary>
    public void PickCustomer(Customer? customer)
    {
        if (customer is null) return;
        Customer = customer;
        SetCustomerText(customer.Name);
        IsCustomerSearchOpen = false;
        FocusSearchRequested?.Invoke();
    }

    [RelayCommand]
    private void ClearCustomer()
    {
        // Unlinking the customer recalculates, and with no customer state the sale counts as
        // local.
        Customer = null;
        SetCustomerText("");
        IsCustomerSearchOpen = false;
    }

    private void SetCustomerText(string text)
    {
        _settingCustomerText = true;
        CustomerText = text;
        _settingCustomerText = false;
    }

    // ----- recalculation -----

    private void OnLinesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        for (var i = 0; i < Lines.Count; i++) Lines[i].Index = i + 1;
        OnPropertyChanged(nameof(HasLines));
        Recalculate();
    }

    private void Recalculate()
    {
        // A customer with no state, including a walk-in, keeps the sale local.
        IsInterState = Gst.IsInterState(_profile.StateCode, Customer?.StateCode);

        var valid = Lines.Where(l => l.IsValid).ToList();
        // A bad line takes precedence over a bad bill discount, so only one message shows at a
        // time.
        LineError = valid.Count < Lines.Count
            ? Tr.Get("Pos_InvalidLine")
            : BillDiscountPercent is < 0 or > 100 ? Tr.Get("Pos_InvalidDiscount") : null;

        // An out-of-range discount counts as 0 in the totals, while LineError still blocks saving.
        var billDiscount = BillDiscountPercent is >= 0 and <= 100 ? BillDiscountPercent : 0;

        var totals = InvoiceCalculator.Calculate(
            valid.Select(l => new LineInput(l.Quantity, l.Rate, l.DiscountPercent, l.TaxRate, l.PriceIncludesTax)),
            billDiscount, IsInterState, _appSettings.RoundOffTotals);

        // Results are written back by position, pairing totals.Lines[i] with valid[i].
        for (var i = 0; i < valid.Count; i++) valid[i].Amount = totals.Lines[i].Total;
        foreach (var l in Lines.Except(valid)) l.Amount = 0;

        // ItemCount counts every line, invalid ones too, while TotalQuantity sums only valid
        // lines.
        ItemCount = Lines.Count;
        TotalQuantity = valid.Sum(l => l.Quantity);
        DiscountTotal = totals.DiscountTotal;
        TaxableTotal = totals.TaxableTotal;
        CgstTotal = totals.Cgst;
        SgstTotal = totals.Sgst;
        IgstTotal = totals.Igst;
        RoundOff = totals.RoundOff;
        GrandTotal = totals.GrandTotal;

        RaisePaymentChanged();
    }

    /// <summary>
    /// PaidAmount, ChangeDue and BalanceDue are computed, so they must be raised whenever
    /// GrandTotal, the payment option or the amount received changes.
    /// </summary>
    private void RaisePaymentChanged()
    {
        OnPropertyChanged(nameof(PaidAmount));
        OnPropertyChanged(nameof(ChangeDue));
        OnPropertyChanged(nameof(BalanceDue));
    }

    // ----- save -----

    [RelayCommand]
    private Task SaveAsync() => SaveCoreAsync(print: false);

    [RelayCommand]
    private Task SaveAndPrintAsync() => SaveCoreAsync(print: true);

    private async Task SaveCoreAsync(bool print)
    {
        // The IsBusy guard stops a second click from saving the same bill twice.
        if (IsBusy) return;
        if (Lines.Count == 0)
        {
            _dialogs.Error(Tr.Get("Pos_EmptyBill"));
            return;
        }
        if (LineError is not null)
        {
            _dialogs.Error(LineError);
            return;
        }

        IsBusy = true;
        try
        {
            Invoice? saved = null;
            var ok = await _dialogs.RunAsync(async () =>
            {
                // Credit or a zero amount sends no payment. Because PaidAmount is capped at the
                // grand total, change handed back is never recorded as paid.
                var payments = PaidAmount > 0 && SelectedPaymentOption.Mode is { } mode
                    ? new[] { new PaymentRequest(mode, PaidAmount) }
                    : Array.Empty<PaymentRequest>();

                // A linked customer is sent by Id; otherwise the typed text, possibly empty, is
                // sent as the name.
                saved = await _invoices.CreateAsync(new CreateInvoiceRequest(
                    Customer?.Id,
                    Customer is null ? CustomerText : null,
                    null,
                    Lines.Select(l => l.ToRequest()).ToList(),
                    BillDiscountPercent,
                    payments,
                    Notes));
            });

            // If the save failed, the bill stays on screen so it can be saved again.
            if (!ok || saved is null) return;

            // ChangeDue is read before ResetBill clears AmountReceived.
            var change = ChangeDue;
            LastSavedMessage = change > 0
                ? Tr.Format("Pos_SavedWithChange", saved.Number, saved.GrandTotal, change)
                : Tr.Format("Pos_Saved", saved.Number, saved.GrandTotal);

            // The bill is reset before printing, so a print failure cannot leave a saved bill on
            // screen; printing uses saved.Id.
            ResetBill();

            if (print)
                await _dialogs.RunAsync(() => _printer.PrintAsync(saved.Id));
        }
        finally
        {
            IsBusy = false;
            FocusSearchRequested?.Invoke();
        }
    }

    [RelayCommand]
    private void NewBill()
    {
        // Asks for confirmation only when there are lines to lose.
        if (Lines.Count > 0 && !_dialogs.Confirm(Tr.Get("Pos_ConfirmClear"))) return;
        ResetBill();
        LastSavedMessage = null;
    }

    /// <summary>
    /// Clearing Lines fires CollectionChanged, which recalculates. LastSavedMessage is left alone
    /// so the save confirmation stays visible.
    /// </summary>
    private void ResetBill()
    {
        Lines.Clear();
        ClearCustomer();
        BillDiscountPercent = 0;
        AmountReceived = null;
        Notes = null;
        SelectedPaymentOption = PaymentOptions[0];
        CloseSearch();
    }

    async partial void OnSearchTextChanged(string value)
    {
        // Each change takes a new version before it awaits, so only the latest query may fill the
        // dropdown.
        var version = ++_searchVersion;

        if (string.IsNullOrWhiteSpace(value))
        {
            SearchResults.Clear();
            IsSearchOpen = false;
            return;
        }

        var results = await _products.SearchAsync(value, take: 30);

        // A newer keystroke may have started a newer query while we were awaiting — don't overwrite it.
        if (version != _searchVersion) return;

        SearchResults.Clear();
        foreach (var product in results) SearchResults.Add(product);
        // The first result is preselected so Enter can add it.
        SelectedSearchResult = SearchResults.FirstOrDefault();
        IsSearchOpen = SearchResults.Count > 0;
    }

    async partial void OnCustomerTextChanged(string value)
    {
        // The version is bumped even for programmatic text, so a pick also discards an older
        // search still in flight.
        var version = ++_customerSearchVersion;
        if (_settingCustomerText) return;

        // Typing again after picking a customer means a different customer — drop the link.
        if (Customer is not null && value != Customer.Name) Customer = null;

        if (string.IsNullOrWhiteSpace(value))
        {
            CustomerResults.Clear();
            IsCustomerSearchOpen = false;
            return;
        }

        var results = await _customers.SearchAsync(value, 20);
        // A newer keystroke or a pick may have come while we were awaiting — don't overwrite it.
        if (version != _customerSearchVersion) return;
        CustomerResults.Clear();
        foreach (var c in results) CustomerResults.Add(c);
        SelectedCustomerResult = CustomerResults.FirstOrDefault();
        IsCustomerSearchOpen = CustomerResults.Count > 0;
    }

    /// <summary>
    /// The customer's state can switch CGST/SGST to IGST, so the totals are recomputed.
    /// </summary>
    partial void OnCustomerChanged(Customer? value) => Recalculate();

    partial void OnBillDiscountPercentChanged(decimal value) => Recalculate();

    /// <summary>
    /// Only the payment figures depend on the option, so the totals are not recomputed.
    /// </summary>
    partial void OnSelectedPaymentOptionChanged(PaymentOption value) => RaisePaymentChanged();

    partial void OnAmountReceivedChanged(decimal? value) => RaisePaymentChanged();
}
