/*
 * Creates, searches, cancels and settles bills. Each public method opens its own short-lived
 * database context from the factory. CreateAsync checks the request, prices it through
 * InvoiceCalculator and takes the next number for the financial year. It then saves the invoice
 * with its lines and payments, deducts stock, and commits everything in one transaction.
 * CancelAsync marks a bill cancelled and puts the stock back with reversing movements in a
 * transaction of its own. AddPaymentAsync adds money against an open bill and recomputes its
 * status. SearchAsync turns whole local days into a UTC range through UtcRange.
 */
using Billing.Domain;
using Microsoft.EntityFrameworkCore;

namespace Billing.Application;

/// <summary>Creates, finds, cancels and settles bills.</summary>
public sealed class InvoiceService(IAppDbContextFactory dbFactory, TimeProvider clock)
{
    /// <summary>
    /// Used as the stored customer name when no saved customer is selected and ProductService.Clean
    /// gives null for the typed name.
    /// </summary>
    public const string WalkInCustomerName = "Walk-in Customer";

    /// <summary>
    /// Numbers and saves a bill: numbering + stock + payments commit together.
    /// Numbering increments the sequence row in the same transaction.
    /// </summary>
    public async Task<Invoice> CreateAsync(CreateInvoiceRequest request, CancellationToken ct = default)
    {
        // An empty bill is rejected before any database work starts.
        if (request.Lines.Count == 0)
            throw new BusinessRuleException("Add at least one item to the bill.");
        // Zero amounts pass this check and are dropped later when payment rows are built, so they
        // add nothing.
        if (request.Payments.Any(p => p.Amount < 0))
            throw new BusinessRuleException("Payment amounts cannot be negative.");

        await using var db = dbFactory.Create();
        // The transaction covers both SaveChangesAsync calls below. If anything throws before
        // CommitAsync, disposing it uncommitted rolls back the sequence increment, the invoice and
        // its payments together.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // When no profile or settings row exists, a default-constructed object is used instead of
        // failing.
        var profile = await db.BusinessProfiles.AsNoTracking().FirstOrDefaultAsync(ct) ?? new BusinessProfile();
        var settings = await db.AppSettings.AsNoTracking().FirstOrDefaultAsync(ct) ?? new AppSettings();

        Customer? customer = null;
        if (request.CustomerId is { } customerId)
        {
            // The customer is read untracked because its fields are only copied onto the invoice
            // as a snapshot.
            customer = await db.Customers.AsNoTracking().FirstOrDefaultAsync(
                           c => c.Id == customerId, ct)
                       ?? throw new BusinessRuleException("The selected customer no longer exists.");
        }

        // GST is CGST+SGST within a state and IGST across states.
        var interState = Gst.IsInterState(profile.StateCode, customer?.StateCode);
        InvoiceTotals totals;
        try
        {
            // An out-of-range discount or tax is rejected by the calculator; surface it as a
            // normal business rule, not a crash.
            totals = InvoiceCalculator.Calculate(
                request.Lines.Select(l => new LineInput(l.Quantity, l.Rate, l.DiscountPercent,
                    l.TaxRate, l.PriceIncludesTax)),
                request.BillDiscountPercent, interState, settings.RoundOffTotals);
        }
        catch (ArgumentOutOfRangeException ex)
        {
            // ArgumentOutOfRangeException appends " (Parameter 'name')" to its message. Splitting
            // on that text keeps only the readable part, and a message without the suffix comes
            // through whole.
            throw new BusinessRuleException(ex.Message.Split(" (Parameter", StringSplitOptions.None)[0]);
        }

        var paid = request.Payments.Sum(p => p.Amount);
        // For example, with a grand total of 1000, payments of 1200 are rejected. Payments of 400
        // make a part-paid bill, which the next check allows only with a saved customer.
        if (paid > totals.GrandTotal)
            throw new BusinessRuleException("Payment is more than the bill total. Enter the change separately.");
        if (paid < totals.GrandTotal && customer is null)
            throw new BusinessRuleException("Select a saved customer for credit or part-paid bills.");

        // Timestamps are stored in UTC. The financial year is taken from local time, so a bill
        // made just after local midnight falls in the local day's year.
        var nowUtc = clock.GetUtcNow().UtcDateTime;
        var financialYear = FinancialYear.For(clock.GetLocalNow().DateTime);
        // The key includes the financial year, so each year has its own counter row.
        var sequence = await NextSequenceAsync(db, "INV:" + financialYear, ct);

        // Batch-load the products this bill needs: one query for the products, one
        // dictionary for the per-line lookups below.
        var productIds = request.Lines
            .Where(l => l.ProductId.HasValue)
            .Select(l => l.ProductId!.Value)
            .Distinct()
            .ToList();
        // Products are loaded tracked because their CurrentStock is changed and saved later in
        // this method.
        var products = await db.Products
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);

        var invoice = new Invoice
        {
            Number = InvoiceNumber.Format(profile.InvoicePrefix, financialYear, sequence),
            FinancialYear = financialYear, SequenceNo = sequence,
            InvoiceDateUtc = nowUtc, CreatedAtUtc = nowUtc,
            CustomerId = customer?.Id,
            CustomerName = customer?.Name ?? ProductService.Clean(request.CustomerName) ?? WalkInCustomerName,
            CustomerPhone = customer?.Phone ?? ProductService.Clean(request.CustomerPhone),
            CustomerAddress = customer?.Address, CustomerGstin = customer?.Gstin,
            PlaceOfSupplyStateCode = customer?.StateCode ?? profile.StateCode,
            IsInterState = interState, BillDiscountPercent = request.BillDiscountPercent,
            SubTotal = totals.SubTotal, DiscountTotal = totals.DiscountTotal,
            TaxableTotal = totals.TaxableTotal, CgstTotal = totals.Cgst, SgstTotal = totals.Sgst,
            IgstTotal = totals.Igst, TaxTotal = totals.TaxTotal, RoundOff = totals.RoundOff,
            GrandTotal = totals.GrandTotal, PaidAmount = paid,
            Status = Invoice.StatusFor(totals.GrandTotal, paid),
            Notes = ProductService.Clean(request.Notes)
        };

        for (var i = 0; i < request.Lines.Count; i++)
        {
            var line = request.Lines[i];
            // Assumes the calculator returns one result per input line in the same order, so index
            // i matches request.Lines[i].
            var calc = totals.Lines[i];
            var product = line.ProductId is { } pid ? products.GetValueOrDefault(pid) : null;
            // A line that names a product id not found in the batch load refers to a product
            // deleted after it was added to the bill.
            if (line.ProductId is not null && product is null)
                throw new BusinessRuleException($"\"{line.ProductName}\" was deleted. Remove it from the bill.");

            // LineNo is 1-based. CostPrice copies the product's purchase price at sale time, or 0
            // for a line with no product.
            invoice.Lines.Add(new InvoiceLine
            {
                LineNo = i + 1, ProductId = product?.Id, ProductName = line.ProductName,
                HsnCode = line.HsnCode, Unit = line.Unit, CostPrice = product?.PurchasePrice ?? 0,
                Quantity = line.Quantity, Rate = line.Rate,
                PriceIncludesTax = line.PriceIncludesTax, DiscountPercent = line.DiscountPercent,
                TaxRate = line.TaxRate, GrossAmount = calc.Gross, DiscountAmount = calc.Discount,
                TaxableAmount = calc.Taxable, CgstAmount = calc.Cgst, SgstAmount = calc.Sgst,
                IgstAmount = calc.Igst, TaxAmount = calc.Tax, LineTotal = calc.Total
            });
        }

        foreach (var payment in request.Payments.Where(p => p.Amount > 0))
        {
            invoice.Payments.Add(new Payment
            {
                CustomerId = customer?.Id, DateUtc = nowUtc, Amount = payment.Amount,
                Mode = payment.Mode, Reference = ProductService.Clean(payment.Reference)
            });
        }

        db.Invoices.Add(invoice);
        // This first save assigns invoice.Id, which the stock movements below need as their
        // ReferenceId.
        await db.SaveChangesAsync(ct);

        // Stock: deduct the sold quantity and record a movement for each stock-tracked product.
        foreach (var line in invoice.Lines)
        {
            if (line.ProductId is not { } productId)
                continue;
            // The indexer cannot miss here, because the line loop above already threw for any
            // product id not in the dictionary.
            var product = products[productId];
            if (!product.TrackStock)
                continue;
            // A stock shortfall found after the first save still rolls back everything, since the
            // transaction is never committed. When one product appears on two lines, the second
            // check sees the stock already reduced by the first.
            if (!settings.AllowNegativeStock && product.CurrentStock < line.Quantity)
                throw new BusinessRuleException(
                    $"Not enough stock for \"{product.Name}\". Available: {product.CurrentStock:0.###} {product.Unit}.");
            product.CurrentStock -= line.Quantity;
            db.StockMovements.Add(new StockMovement
            {
                ProductId = productId, DateUtc = nowUtc, Type = StockMovementType.Sale,
                Quantity = -line.Quantity, BalanceAfter = product.CurrentStock,
                ReferenceType = "Invoice", ReferenceId = invoice.Id, Note = invoice.Number
            });
        }

        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return invoice;
    }

    /// <summary>
    /// Reads an invoice with its lines and payments untracked, and returns null for an unknown id.
    /// </summary>
    public async Task<Invoice?> GetAsync(int id, CancellationToken ct = default)
    {
        await using var db = dbFactory.Create();
        var invoice = await db.Invoices.AsNoTracking()
            .Include(i => i.Lines).Include(i => i.Payments)
            .FirstOrDefaultAsync(i => i.Id == id, ct);
        // Lines are sorted by LineNo because the Include query does not promise any order.
        invoice?.Lines.Sort((a, b) => a.LineNo.CompareTo(b.LineNo));
        return invoice;
    }

    public async Task<List<Invoice>> SearchAsync(InvoiceFilter filter, int take = 2000,
        CancellationToken ct = default)
    {
        // Both dates become whole local days: the range starts at local midnight of the first day
        // and ends before local midnight after the last day.
        var (fromUtc, toUtc) = UtcRange(filter.FromLocalDate, filter.ToLocalDate);
        await using var db = dbFactory.Create();
        var query = db.Invoices.AsNoTracking()
            .Where(i => i.InvoiceDateUtc >= fromUtc && i.InvoiceDateUtc < toUtc);
        if (filter.Status is { } status)
            query = query.Where(i => i.Status == status);
        if (!string.IsNullOrWhiteSpace(filter.Text))
        {
            // Wildcard characters in the search text are escaped, and the backslash is passed as
            // the LIKE escape character. The text is matched anywhere in the number, the customer
            // name or the phone.
            var like = "%" + ProductService.EscapeLike(filter.Text.Trim()) + "%";
            query = query.Where(i => EF.Functions.Like(i.Number, like, "\\")
                                     || EF.Functions.Like(i.CustomerName, like, "\\")
                                     || EF.Functions.Like(i.CustomerPhone, like, "\\"));
        }
        // Newest bills come first, with Id breaking ties between equal dates, capped at take rows.
        return await query.OrderByDescending(i => i.InvoiceDateUtc).ThenByDescending(i => i.Id)
            .Take(take).ToListAsync(ct);
    }

    /// <summary>
    /// Cancels a bill and returns its stock. Cancelled bills stay in the register
    /// (hence a status, never a delete), so the sequence number is never reused.
    /// </summary>
    public async Task CancelAsync(int id, string? reason, CancellationToken ct = default)
    {
        await using var db = dbFactory.Create();
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // Loaded tracked so the status change and cancel fields are saved.
        var invoice = await db.Invoices.Include(i => i.Lines).FirstOrDefaultAsync(i => i.Id == id, ct)
                      ?? throw new BusinessRuleException("Invoice not found.");
        if (invoice.Status == InvoiceStatus.Cancelled)
            throw new BusinessRuleException("This invoice is already cancelled.");

        var nowUtc = clock.GetUtcNow().UtcDateTime;
        invoice.Status = InvoiceStatus.Cancelled;
        invoice.CancelledAtUtc = nowUtc;
        invoice.CancelReason = ProductService.Clean(reason);

        // Only products still present are returned. A line whose product was deleted since the
        // sale is skipped below instead of failing.
        var productIds = invoice.Lines.Where(l => l.ProductId.HasValue).Select(l => l.ProductId!.Value)
            .Distinct().ToList();
        var products = await db.Products.Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        foreach (var line in invoice.Lines)
        {
            if (line.ProductId is not { } productId)
                continue;
            if (!products.TryGetValue(productId, out var product) || !product.TrackStock)
                continue;
            // Adding back the sold quantity needs no stock check. Each movement records the
            // balance after the return.
            product.CurrentStock += line.Quantity;
            db.StockMovements.Add(new StockMovement
            {
                ProductId = productId, DateUtc = nowUtc, Type = StockMovementType.SaleCancelled,
                Quantity = line.Quantity, BalanceAfter = product.CurrentStock,
                ReferenceType = "Invoice", ReferenceId = invoice.Id, Note = "Cancelled " + invoice.Number
            });
        }

        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>Records money received against an invoice (part-payment or later settlement).</summary>
    public async Task AddPaymentAsync(int invoiceId, decimal amount, PaymentMode mode, string? reference,
        CancellationToken ct = default)
    {
        if (amount <= 0)
            throw new BusinessRuleException("Amount must be greater than zero.");

        // No explicit transaction is opened here: the payment row and the invoice update go out in
        // a single SaveChangesAsync.
        await using var db = dbFactory.Create();
        var invoice = await db.Invoices.FirstOrDefaultAsync(i => i.Id == invoiceId, ct)
                      ?? throw new BusinessRuleException("Invoice not found.");
        if (invoice.Status == InvoiceStatus.Cancelled)
            throw new BusinessRuleException("This invoice is cancelled.");
        // Rejecting amounts above the balance keeps PaidAmount from going past the total through
        // this path.
        if (amount > invoice.Balance)
            throw new BusinessRuleException($"Amount is more than the balance due ({invoice.Balance:N2}).");

        db.Payments.Add(new Payment
        {
            InvoiceId = invoice.Id, CustomerId = invoice.CustomerId, DateUtc = clock.GetUtcNow().UtcDateTime,
            Amount = amount, Mode = mode, Reference = ProductService.Clean(reference)
        });
        invoice.PaidAmount += amount;
        // Status is recomputed from the new running paid amount, so settling the last of the
        // balance moves the bill to its paid status.
        invoice.Status = Invoice.StatusFor(invoice.GrandTotal, invoice.PaidAmount);
        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Increments the counter row in DocumentSequences for the key, creating it when missing.
    /// </summary>
    private static async Task<int> NextSequenceAsync(IAppDbContext db, string key, CancellationToken ct)
    {
        // The row is loaded tracked within the caller's context. The increment, and the new row if
        // one is created, is written only by the caller's SaveChangesAsync inside its transaction.
        var seq = await db.DocumentSequences.FirstOrDefaultAsync(s => s.Key == key, ct);
        if (seq is null)
        {
            seq = new DocumentSequence { Key = key };
            db.DocumentSequences.Add(seq);
        }
        seq.LastNumber++;
        // Returns the incremented value, which becomes the invoice's sequence number.
        return seq.LastNumber;
    }

    internal static (DateTime FromUtc, DateTime ToUtc) UtcRange(DateTime fromLocalDate, DateTime toLocalDate)
    {
        // For example, at a local offset of +5:30, local midnight of day D becomes 18:30 UTC on
        // the previous day.
        var fromUtc = DateTime.SpecifyKind(fromLocalDate.Date, DateTimeKind.Local).ToUniversalTime();
        // Adding one day before converting makes the end exclusive, so the whole of the last local
        // day is included.
        var toUtc = DateTime.SpecifyKind(toLocalDate.Date.AddDays(1), DateTimeKind.Local).ToUniversalTime();
        return (fromUtc, toUtc);
    }
}
