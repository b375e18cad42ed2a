/*
 * Tests product saving, search, code lookup, stock adjustment and the low-stock list through
 * ProductService on a fresh App.
 */
using Billing.Application;
using Billing.Domain;

namespace Billing.Tests;

public sealed class ProductServiceTests
{
    [Fact]
    public async Task SaveAsync_finds_or_creates_the_category_and_records_opening_stock()
    {
        using var app = new App();

        // Arguments: the product, a category name, and an opening stock.
        var tea = await app.Products.SaveAsync(new Product { Name = " Tea ", Unit = "kg" }, "Drinks", 5);
        var coffee = await app.Products.SaveAsync(new Product { Name = "Coffee" }, " Drinks ");

        // The name is trimmed, the unit upper-cased, and the opening quantity becomes the current
        // stock.
        Assert.Equal(("Tea", "KG", 5m), (tea.Name, tea.Unit, tea.CurrentStock));
        // " Drinks " is trimmed and finds the category made for Tea, so only one category exists.
        Assert.Equal(tea.CategoryId, coffee.CategoryId);
        Assert.Equal(["Drinks"], await app.Products.GetCategoryNamesAsync());
        var opening = Assert.Single(await app.Products.GetStockLedgerAsync(tea.Id));
        Assert.Equal((StockMovementType.Opening, 5m, 5m), (opening.Type, opening.Quantity, opening.BalanceAfter));
        // No opening stock means no ledger entry.
        Assert.Empty(await app.Products.GetStockLedgerAsync(coffee.Id));
    }

    /// <summary>
    /// Rows: a blank name, Soap's barcode, and Soap's code. Soap is inactive, so an inactive
    /// product's codes still count as used.
    /// </summary>
    [Theory]
    [InlineData(" ", null, null)]
    [InlineData("Other", "890100", null)]
    [InlineData("Other", null, "A1")]
    public async Task SaveAsync_refuses_a_blank_name_or_a_code_already_used(string name, string? barcode, string? code)
    {
        using var app = new App();
        await app.ProductAsync("Soap", 0, code: "A1", barcode: "890100", active: false);

        await Assert.ThrowsAsync<BusinessRuleException>(() =>
            app.Products.SaveAsync(new Product { Name = name, Barcode = barcode, Sku = code }, null));
    }

    /// <summary>
    /// "so" matches names in any case and also Oil's code "X-so", but not inactive "Old soap".
    /// "50%" matches only "Soap 50%", so % is not a wildcard; otherwise "Soap 500" would match too.
    /// A barcode also matches. Results come in name order.
    /// </summary>
    [Theory]
    [InlineData("so", "Oil|Soap|Soap 50%|Soap 500")]
    [InlineData("50%", "Soap 50%")]
    [InlineData("890100", "Soap")]
    public async Task SearchAsync_matches_name_or_code_and_takes_wildcards_literally(string text, string expected)
    {
        using var app = new App();
        await app.ProductAsync("Soap", 0, barcode: "890100");
        await app.ProductAsync("Soap 50%", 0);
        await app.ProductAsync("Oil", 0, code: "X-so");
        await app.ProductAsync("Soap 500", 0);
        await app.ProductAsync("Old soap", 0, active: false);

        var found = await app.Products.SearchAsync(text);

        Assert.Equal(expected, string.Join("|", found.Select(p => p.Name)));
    }

    [Theory]
    [InlineData("890100", "Soap")]
    [InlineData(" A1 ", "Soap")]
    [InlineData("8901", null)]
    [InlineData("B2", null)]
    public async Task FindByCodeAsync_matches_exactly_and_only_active_products(string code, string? expected)
    {
        using var app = new App();
        await app.ProductAsync("Soap", 0, code: "A1", barcode: "890100");
        await app.ProductAsync("Old", 0, code: "B2", active: false);

        Assert.Equal(expected, (await app.Products.FindByCodeAsync(code))?.Name);
    }

    [Fact]
    public async Task AdjustStockAsync_changes_stock_and_the_ledger_lists_newest_first()
    {
        using var app = new App();
        var soap = await app.ProductAsync("Soap", 10);

        await app.Products.AdjustStockAsync(soap.Id, -3, " waste ");
        // A zero adjustment adds no ledger entry.
        await app.Products.AdjustStockAsync(soap.Id, 0, "nothing");

        Assert.Equal(7m, (await app.Products.SearchAsync("Soap"))[0].CurrentStock);
        // Newest entry first. The note " waste " is stored trimmed, and the opening entry carries
        // the note "Opening stock".
        Assert.Equal([(StockMovementType.Adjustment, -3m, 7m, "waste"), (StockMovementType.Opening, 10m, 10m, "Opening stock")],
            (await app.Products.GetStockLedgerAsync(soap.Id)).Select(m => (m.Type, m.Quantity, m.BalanceAfter, m.Note)));
    }

    [Fact]
    public async Task GetLowStockAsync_lists_active_tracked_products_at_or_below_reorder_level_lowest_first()
    {
        using var app = new App();
        // Numbers, not text: as text "10" sorts before "9" and "10.25" before "5".
        await app.ProductAsync("At level", 10, reorder: 10);
        await app.ProductAsync("Lowest", 9, reorder: 10);
        await app.ProductAsync("Plenty", 10.25m, reorder: 5);
        await app.ProductAsync("Untracked", 0, reorder: 5, track: false);
        await app.ProductAsync("Inactive", 0, reorder: 5, active: false);

        // 9 ≤ 10 and 10 ≤ 10 are both low, so being at the reorder level counts. Plenty is above
        // its level. Untracked and inactive products are skipped even at zero stock. The lower
        // stock comes first.
        Assert.Equal(["Lowest", "At level"], (await app.Products.GetLowStockAsync()).Select(p => p.Name));
    }
}
