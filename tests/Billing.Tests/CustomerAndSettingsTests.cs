/*
 * Checks how customers are saved, searched and totalled, and how the business profile and app
 * settings are saved. Each test runs on a fresh App with its own database. Most tests read the
 * stored values back through the services' search and get methods, so they check what was written
 * and not only what a save returned.
 */
using Billing.Application;
using Billing.Domain;

namespace Billing.Tests;

public sealed class CustomerAndSettingsTests
{
    /// <summary>
    /// First row: the GSTIN is trimmed and upper-cased, and with no state given, state "27" is
    /// taken from the GSTIN. Second row: an empty GSTIN is stored as null and the state given,
    /// "29", is kept.
    /// </summary>
    [Theory]
    [InlineData(" 27aapfu0939f1zv ", null, "27AAPFU0939F1ZV", "27")]
    [InlineData("", "29", null, "29")]
    public async Task Customer_SaveAsync_stores_the_GSTIN_upper_case_and_takes_the_state_from_it(
        string gstin, string? state, string? storedGstin, string storedState)
    {
        using var app = new App();
        var service = app.Get<CustomerService>();

        var saved = await service.SaveAsync(new Customer { Name = "Ravi", Gstin = gstin, StateCode = state });

        var stored = (await service.SearchAsync("Ravi")).Single();
        Assert.Equal((storedGstin, storedState), (stored.Gstin, stored.StateCode));
        // The record found by search is the one the save returned, not a second copy.
        Assert.Equal(saved.Id, stored.Id);
    }

    [Fact]
    public async Task Customer_SaveAsync_refuses_a_bad_GSTIN()
    {
        using var app = new App();
        // "99" names no state (GstTests shows Gst.StateName("99") is null), so the save is
        // refused.
        await Assert.ThrowsAsync<BusinessRuleException>(() =>
            app.Get<CustomerService>().SaveAsync(new Customer { Name = "Ravi", Gstin = "99AAPFU0939F1ZV" }));
        // The refusal stores nothing: a search with no text finds no customer.
        Assert.Empty(await app.Get<CustomerService>().SearchAsync(null));
    }

    /// <summary>
    /// "ra" matches Rama and Ravi although both start with a capital R, so the match ignores case.
    /// "98450" matches Ravi's phone, and empty text lists everyone. Inactive Raju is never listed,
    /// though his name contains "ra". Results come in name order, not in the order they were saved.
    /// </summary>
    [Theory]
    [InlineData("ra", "Rama|Ravi")]
    [InlineData("98450", "Ravi")]
    [InlineData("", "Mohan|Rama|Ravi")]
    public async Task Customer_SearchAsync_matches_name_or_phone(string text, string expected)
    {
        using var app = new App();
        await app.CustomerAsync("Ravi", "9845012345");
        await app.CustomerAsync("Rama");
        await app.CustomerAsync("Mohan", "9000000000");
        await app.Get<CustomerService>().SaveAsync(new Customer { Name = "Raju", IsActive = false });

        var found = await app.Get<CustomerService>().SearchAsync(text);

        Assert.Equal(expected, string.Join("|", found.Select(c => c.Name)));
    }

    [Fact]
    public async Task ListWithOutstandingAsync_adds_the_opening_balance_to_the_unpaid_part_of_open_bills()
    {
        using var app = new App();
        var ravi = await app.CustomerAsync("Ravi", opening: 50);
        var rama = await app.CustomerAsync("Rama");
        await app.BillAsync(ravi.Id, 400, (null, 10));
        await app.BillAsync(ravi.Id, 200, (null, 2));
        var cancelled = await app.BillAsync(ravi.Id, 0, (null, 3));
        await app.Invoices.CancelAsync(cancelled.Id, null);
        await app.BillAsync(rama.Id, 0, (null, 1));

        var list = await app.Get<CustomerService>().ListWithOutstandingAsync(null, false);

        // Bills run at 100 a unit. Ravi owes 50 opening + (1000 − 400) + (200 − 200) = 650, and
        // his cancelled 300 bill is left out. Rama owes her unpaid 100. Rama comes first by name
        // although she was saved later.
        Assert.Equal([("Rama", 100m), ("Ravi", 650m)], list.Select(c => (c.Name, c.Outstanding)));
    }

    [Fact]
    public async Task Profile_is_saved_with_GSTIN_state_and_prefix_and_numbers_bills()
    {
        using var app = new App();
        var settings = app.Get<SettingsService>();
        // A new database has no configured profile.
        Assert.False((await settings.GetProfileAsync()).IsConfigured);

        await settings.SaveProfileAsync(new BusinessProfile
        {
            Name = " My Shop ", Gstin = "29aapfu0939f1zv", StateCode = "27", InvoicePrefix = " shop ",
        });

        var profile = await settings.GetProfileAsync();
        // The name and prefix are trimmed and the GSTIN and prefix upper-cased. The state "29"
        // taken from the GSTIN wins over the "27" passed in.
        Assert.Equal(("My Shop", "29AAPFU0939F1ZV", "29", "SHOP"),
            (profile.Name, profile.Gstin, profile.StateCode, profile.InvoicePrefix));
        // The prefix, the financial year of the test clock's date (1 April 2026 starts 2026-27)
        // and the sequence padded to four digits.
        Assert.Equal("SHOP/2026-27/0001", (await app.BillAsync(null, 100, (null, 1))).Number);
    }

    [Theory]
    [InlineData(5, true)]
    [InlineData(6, false)]
    public async Task SaveSettingsAsync_takes_1_to_5_copies(int copies, bool saved)
    {
        using var app = new App();
        var settings = app.Get<SettingsService>();

        // The task is kept and awaited below, so that the refused case can be awaited inside
        // ThrowsAsync.
        var save = settings.SaveSettingsAsync(new AppSettings { PrintCopies = copies, DefaultInvoiceFormat = InvoiceFormat.Thermal80mm });

        if (saved) await save;
        else await Assert.ThrowsAsync<BusinessRuleException>(() => save);
        var stored = await settings.GetSettingsAsync();
        // A refused save writes nothing, so the defaults of 1 copy and A4 are still read back.
        Assert.Equal(saved ? (copies, InvoiceFormat.Thermal80mm) : (1, InvoiceFormat.A4),
            (stored.PrintCopies, stored.DefaultInvoiceFormat));
    }
}
