using Microsoft.EntityFrameworkCore;
using Billing.Domain;

namespace Billing.Application;

/// <summary>A customer together with the outstanding (unpaid) amount on their invoices.</summary>
public sealed record CustomerListItem(Customer Customer, decimal Outstanding)
{
    public string Name => Customer.Name;
    public string? Phone => Customer.Phone;
    public string? Gstin => Customer.Gstin;
    public string? State => Gst.StateName(Customer.StateCode);
}

public sealed class CustomerService
{
    private readonly IAppDbContextFactory _dbFactory;
    private readonly TimeProvider _clock;

    public CustomerService(IAppDbContextFactory dbFactory, TimeProvider clock)
    {
        _dbFactory = dbFactory;
        _clock = clock;
    }

    /// <summary>Search customers by name or phone. A blank search returns the first <paramref name="take"/> customers by name.</summary>
    public async Task<List<Customer>> SearchAsync(string? text, int take = 50, CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();
        var query = db.Customers.AsNoTracking().Where(c => c.IsActive);
        if (!string.IsNullOrWhiteSpace(text))
        {
            // Wildcards typed by the user are escaped with a backslash, which is also passed as
            // the escape character, so a search for "50%" matches that text literally and not as a
            // pattern.
            var like = "%" + ProductService.EscapeLike(text.Trim()) + "%";
            query = query.Where(c =>
                EF.Functions.Like(c.Name, like, "\\") || EF.Functions.Like(c.Phone, like, "\\"));
        }
        return await query.OrderBy(c => c.Name).Take(take).ToListAsync(ct);
    }

    /// <summary>
    /// All customers, each with their outstanding balance: the unpaid part of their open invoices
    /// plus their opening balance. A blank search returns everyone (up to 2000);
    /// <paramref name="includeInactive"/> also returns inactive ones.
    /// </summary>
    public async Task<List<CustomerListItem>> ListWithOutstandingAsync(string? text, bool includeInactive,
                                                                       CancellationToken ct = default)
    {
        await using var db = _dbFactory.Create();

        var query = db.Customers.AsNoTracking();
        if (!includeInactive) query = query.Where(c => c.IsActive);
        if (!string.IsNullOrWhiteSpace(text))
        {
            var like = "%" + ProductService.EscapeLike(text.Trim()) + "%";
            query = query.Where(c => EF.Functions.Like(c.Name, like, "\\") || EF.Functions.Like(c.Phone, like, "\\"));
        }
        // Inactive customers are excluded unless includeInactive is set, and the list is capped at
        // 2000 rows sorted by name, so customers past that cap never appear even though their dues
        // are still loaded.
        var customers = await query.OrderBy(c => c.Name).Take(2000).ToListAsync(ct);

        // Total unpaid per customer across their open (not yet fully paid) invoices.
        var dues = await db.Invoices.AsNoTracking()
            .Where(i => i.CustomerId != null && (i.Status == InvoiceStatus.Unpaid || i.Status == InvoiceStatus.PartiallyPaid))
            .Select(i => new { CustomerId = i.CustomerId!.Value, i.GrandTotal, i.PaidAmount })
            .ToListAsync(ct);
        // Only invoices with a customer are counted. Each invoice adds GrandTotal minus
        // PaidAmount, so an invoice of 1000 with 400 paid adds 600. A customer with no open
        // invoices gets 0 from GetValueOrDefault.
        var dueByCustomer = dues.GroupBy(x => x.CustomerId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.GrandTotal - x.PaidAmount));

        // The opening balance is added on top of the unpaid invoice total.
        return customers
            .Select(c => new CustomerListItem(c, c.OpeningBalance + dueByCustomer.GetValueOrDefault(c.Id)))
            .ToList();
    }

    /// <summary>Saves (upserts) a customer after validation.</summary>
    public async Task<Customer> SaveAsync(Customer input, CancellationToken ct = default)
    {
        var name = input.Name.Trim();
        if (name.Length == 0) throw new BusinessRuleException("Customer name is required.");

        // A blank GSTIN becomes null and skips validation. Upper-casing first means a lower-case
        // GSTIN is accepted and stored upper-case.
        var gstin = ProductService.Clean(input.Gstin)?.ToUpperInvariant();
        if (gstin is not null && !Gst.IsValidGstin(gstin))
            throw new BusinessRuleException("GSTIN is not valid. It should be 15 characters, like 27AAPFU0939F1ZV.");

        await using var db = _dbFactory.Create();
        Customer entity;
        // An Id of 0 means a new customer. The creation time is set only here, so updates keep the
        // original value.
        if (input.Id == 0)
        {
            entity = new Customer { CreatedAtUtc = _clock.GetUtcNow().UtcDateTime };
            db.Customers.Add(entity);
        }
        else
        {
            entity = await db.Customers.FirstOrDefaultAsync(c => c.Id == input.Id, ct)
                     ?? throw new BusinessRuleException("This customer no longer exists.");
        }

        entity.Name = name;
        entity.Phone = ProductService.Clean(input.Phone);
        entity.Email = ProductService.Clean(input.Email);
        entity.Address = ProductService.Clean(input.Address);
        entity.Gstin = gstin;
        // An explicit state code wins; otherwise it is taken from the GSTIN, so a customer without
        // either is saved with whatever the helper returns for a null GSTIN.
        entity.StateCode = ProductService.Clean(input.StateCode) ?? Gst.StateCodeFromGstin(gstin);
        entity.OpeningBalance = input.OpeningBalance;
        entity.IsActive = input.IsActive;

        await db.SaveChangesAsync(ct);
        return entity;
    }
}
