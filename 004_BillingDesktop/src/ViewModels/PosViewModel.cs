using Billing.Application;
using Billing.Desktop.Localization;
using Billing.Desktop.Services;
using Billing.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Billing.Desktop.ViewModels;

public sealed record PaymentOption(string Label, PaymentMode? Mode)
{
    public bool IsCredit => Mode is null;
}

/// <summary>Editable bill-line row.</summary>
public sealed partial class BillLineViewModel : ObservableObject
{
    private readonly Action _changed;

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

    [ObservableProperty] private int index;
    [ObservableProperty] private decimal quantity;
    [ObservableProperty] private decimal rate;
    [ObservableProperty] private decimal discountPercent;
    [ObservableProperty] private decimal amount;

    public bool IsValid => Quantity > 0 && Rate >= 0 && DiscountPercent is >= 0 and <= 100;

    /// <summary>Live stock warning for the entered quantity.</summary>
    public bool IsStockShort => TrackStock && Quantity > AvailableStock;

    public BillLineRequest ToRequest() => new(ProductId, Name, HsnCode, Unit, Quantity, Rate, DiscountPercent, TaxRate, PriceIncludesTax);

    partial void OnQuantityChanged(decimal value)
    {
        OnPropertyChanged(nameof(IsStockShort));
        _changed();
    }

    partial void OnRateChanged(decimal value) => _changed();
    partial void OnDiscountPercentChanged(decimal value) => _changed();
}
