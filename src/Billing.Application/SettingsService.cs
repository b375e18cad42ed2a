/*
 * Reads and writes the single business profile row and the single app settings row. Each getter
 * returns the first stored row, or a new unsaved object with Id 1 when the table is empty, so
 * callers always receive an object. Each save validates its input, then updates the first row or
 * adds one with Id 1, and copies the fields across with blank text normalized to null by
 * ProductService.Clean. Every call uses its own short-lived context.
 */
using Billing.Domain;
using Microsoft.EntityFrameworkCore;

namespace Billing.Application;

public sealed class SettingsService
{
    private readonly IAppDbContextFactory _dbFactory;

    public SettingsService(IAppDbContextFactory dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<BusinessProfile> GetProfileAsync(CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        // The fallback profile is not saved; its other values come from BusinessProfile's own
        // defaults.
        return await db.BusinessProfiles.AsNoTracking().FirstOrDefaultAsync(ct) ?? new BusinessProfile { Id = 1 };
    }

    /// <summary>
    /// Saves the business profile. A bad GSTIN is rejected here, before it can reach an invoice.
    /// </summary>
    public async Task SaveProfileAsync(BusinessProfile input, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(input.Name))
        {
            throw new BusinessRuleException("Business name is required.");
        }

        // The GSTIN is trimmed and uppercased before validation, so a lowercase entry with spaces
        // passes if it is otherwise valid. A blank GSTIN becomes null and skips validation
        // entirely.
        var gstin = ProductService.Clean(input.Gstin)?.ToUpperInvariant();
        if (gstin is not null && !Gst.IsValidGstin(gstin))
        {
            throw new BusinessRuleException("GSTIN is not valid. It should be 15 characters, like 27AAPFU0939F1ZV.");
        }

        // The prefix is stored trimmed and uppercased, so " inv " becomes INV.
        if (string.IsNullOrWhiteSpace(input.InvoicePrefix))
        {
            throw new BusinessRuleException("Invoice prefix is required.");
        }

        await using var db = _dbFactory.Create();
        // With an empty table a row with Id 1 is added, so later saves find it and update it
        // instead of adding another.
        var entity = await db.BusinessProfiles.FirstOrDefaultAsync(ct);
        if (entity is null)
        {
            entity = new BusinessProfile { Id = 1 };
            db.BusinessProfiles.Add(entity);
        }

        entity.Name = input.Name.Trim();
        entity.AddressLine1 = ProductService.Clean(input.AddressLine1);
        entity.AddressLine2 = ProductService.Clean(input.AddressLine2);
        entity.City = ProductService.Clean(input.City);
        entity.Pincode = ProductService.Clean(input.Pincode);
        entity.Gstin = gstin;
        // Derive the state from the GSTIN when one is given, so the two never disagree.
        entity.StateCode = Gst.StateCodeFromGstin(gstin) ?? ProductService.Clean(input.StateCode);
        entity.Phone = ProductService.Clean(input.Phone);
        entity.Email = ProductService.Clean(input.Email);
        // Unlike the text fields, the logo is copied as given, so a null logo in the input clears
        // the stored one.
        entity.Logo = input.Logo;
        entity.InvoicePrefix = input.InvoicePrefix.Trim().ToUpperInvariant();
        entity.TermsAndConditions = ProductService.Clean(input.TermsAndConditions);
        entity.BankDetails = ProductService.Clean(input.BankDetails);
        entity.UpiId = ProductService.Clean(input.UpiId);
        entity.ReceiptFooter = ProductService.Clean(input.ReceiptFooter);

        await db.SaveChangesAsync(ct);
    }

    public async Task<AppSettings> GetSettingsAsync(CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        return await db.AppSettings.AsNoTracking().FirstOrDefaultAsync(ct) ?? new AppSettings { Id = 1 };
    }

    public async Task SaveSettingsAsync(AppSettings input, CancellationToken ct = default)
    {
        // The range is inclusive, so 0 and 6 are rejected. No other setting is checked before
        // saving.
        if (input.PrintCopies is < 1 or > 5)
        {
            throw new BusinessRuleException("Copies must be between 1 and 5.");
        }

        await using var db = _dbFactory.Create();
        var entity = await db.AppSettings.FirstOrDefaultAsync(ct);
        if (entity is null)
        {
            entity = new AppSettings { Id = 1 };
            db.AppSettings.Add(entity);
        }

        entity.DefaultInvoiceFormat = input.DefaultInvoiceFormat;
        // Blank printer names are stored as null, while the format and boolean flags are copied
        // exactly as given.
        entity.A4PrinterName = ProductService.Clean(input.A4PrinterName);
        entity.ReceiptPrinterName = ProductService.Clean(input.ReceiptPrinterName);
        entity.ShowPrintDialog = input.ShowPrintDialog;
        entity.PrintCopies = input.PrintCopies;
        entity.RoundOffTotals = input.RoundOffTotals;
        entity.AllowNegativeStock = input.AllowNegativeStock;
        entity.BackupFolder = ProductService.Clean(input.BackupFolder);
        entity.UiLanguage = ProductService.Clean(input.UiLanguage);

        await db.SaveChangesAsync(ct);
    }
}
