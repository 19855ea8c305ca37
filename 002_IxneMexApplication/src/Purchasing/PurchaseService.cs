/*
 * Manages supplier purchase invoices from draft to received or cancelled, and every public method
 * first checks the "purchases.manage" permission. Each call opens its own database context from
 * the factory, so no tracked state is kept between calls. Calculate is used both for previews and
 * by Fill, which lets the stored header totals match the stored line figures. SaveDraftAsync
 * validates and stores drafts. ReceiveAsync works inside StockLedger.RunAsync: it spreads the
 * invoice discount over the lines, updates average product cost, and posts stock movements for
 * serial, batch and plain lines before marking the invoice received.
 */
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Abstractions;
using IxneMex.Application.Common;
using IxneMex.Application.Inventory;
using IxneMex.Application.Platform;
using IxneMex.Application.Security;
using IxneMex.Domain.Catalog;
using IxneMex.Domain.Inventory;
using IxneMex.Domain.Purchasing;
namespace IxneMex.Application.Purchasing;

public sealed partial class PurchaseService(IAppDbContextFactory factory, ISessionContext session, AuditService audit, StockLedger ledger, IClock clock)
{
    /// <summary>
    /// Rounds to three decimals, with midpoints moving away from zero, so 2.0005 becomes 2.001 and
    /// -2.0005 becomes -2.001.
    /// </summary>
    private static decimal R(decimal v)=>Math.Round(v,3,MidpointRounding.AwayFromZero);
    public static PurchaseTotals Calculate(IReadOnlyList<PurchaseLineInput> lines, decimal invoiceDiscount)
    {
        // Each line's gross is rounded before summing, while line discounts are summed as entered;
        // for example, qty 3 at 1.2345 gives 3.7035, which rounds to 3.704.
        var s=lines.Sum(l=>R(l.Qty*l.UnitCost)); var d=lines.Sum(l=>l.Discount);
        // Tax is charged on each line's net after its own discount and rounded per line: gross
        // 100, discount 10 and 15% give 13.5. The invoice discount is subtracted only in the
        // total, never from the tax base.
        var t=lines.Sum(l=>R((R(l.Qty*l.UnitCost)-l.Discount)*l.TaxPercent/100));
        return new(s,d,invoiceDiscount,t,s-d-invoiceDiscount+t);
    }
    /// <summary>
    /// Returns an empty list instead of an error when the permission is missing. All filters are
    /// ANDed, the date bounds are inclusive, and at most the 1000 newest invoices by Id come back.
    /// </summary>
    public async Task<IReadOnlyList<PurchaseRow>> ListAsync(PurchaseStatus? status=null, int? supplierId=null, DateOnly? from=null, DateOnly? to=null, string? text=null)
    {
        if(!session.Has("purchases.manage"))return [];
        await using var db=factory.Create();
        var q=db.Purchases.AsNoTracking();
        if(status is {} st)q=q.Where(p=>p.Status==st);
        if(supplierId is {} sid)q=q.Where(p=>p.SupplierId==sid);
        if(from is {} f)q=q.Where(p=>p.InvoiceDate>=f); if(to is {} t)q=q.Where(p=>p.InvoiceDate<=t);
        // The trimmed text matches part of the internal number or of the supplier's invoice
        // number.
        if(!string.IsNullOrWhiteSpace(text)){var x=text.Trim();q=q.Where(p=>p.Number.Contains(x)||(p.SupplierInvoiceNo!=null&&p.SupplierInvoiceNo.Contains(x)));}
        return await q.OrderByDescending(p=>p.Id).Take(1000)
            .Select(p=>new PurchaseRow(p.Id,p.Number,p.SupplierId,db.Suppliers.Where(s=>s.Id==p.SupplierId).Select(s=>s.Name).First(),p.SupplierInvoiceNo,p.InvoiceDate,p.DueDate,p.Status,p.Lines.Count,p.Total,p.CreatedBy,p.ReceivedAtUtc,p.ReceivedBy)).ToListAsync();
    }
    /// <summary>
    /// Returns null both for a missing permission and for an unknown id. The stored lines are
    /// turned back into PurchaseLineInput in LineNo order, so the result can be edited and passed
    /// again to SaveDraftAsync.
    /// </summary>
    public async Task<PurchaseDetails?> GetAsync(int id)
    {
        if(!session.Has("purchases.manage"))return null; await using var db=factory.Create();
        var p=await db.Purchases.AsNoTracking().Include(x=>x.Lines).FirstOrDefaultAsync(x=>x.Id==id); if(p is null)return null;
        var supName=await db.Suppliers.Where(s=>s.Id==p.SupplierId).Select(s=>s.Name).FirstAsync();
        var lines=p.Lines.OrderBy(l=>l.LineNo).Select(l=>new PurchaseLineInput(l.ProductId,l.VariantId,l.Qty,l.UnitCost,l.Discount,l.TaxPercent,l.BatchNo,l.ProductionDate,l.ExpiryDate,SplitSerials(l.Serials))).ToList();
        return new(new(p.Id,p.Number,p.SupplierId,supName,p.SupplierInvoiceNo,p.InvoiceDate,p.DueDate,p.Status,p.Lines.Count,p.Total,p.CreatedBy,p.ReceivedAtUtc,p.ReceivedBy),
            new(p.Id,p.SupplierId,p.SupplierInvoiceNo,p.InvoiceDate,p.DueDate,p.InvoiceDiscount,p.Notes,lines),p.Subtotal,p.LineDiscounts,p.Tax);
    }
    /// <summary>
    /// Serials may be separated by newlines, commas or semicolons; entries are trimmed and empty
    /// ones dropped, so "A, B;;C" gives A, B, C and null gives an empty list.
    /// </summary>
    private static List<string> SplitSerials(string? s)=>(s??"").Split(['\n','\r',',',';'],StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries).ToList();
    public async Task<Result<int>> SaveDraftAsync(PurchaseInput input)
    {
        if(!session.Has("purchases.manage"))return Result<int>.Fail("err.permission");
        await using var db=factory.Create();
        var validation=await ValidateAsync(db,input);
        if(!validation.Ok)return Result<int>.Fail(validation.ErrorKey!);
        PurchaseInvoice p;
        if(input.Id is {} id)
        {
            // An unknown id throws here rather than returning a failed result.
            p=await db.Purchases.Include(x=>x.Lines).FirstOrDefaultAsync(x=>x.Id==id)??throw new InvalidOperationException("purchase");
            if(p.Status!=PurchaseStatus.Draft)return Result<int>.Fail("err.purchase.notDraft");
            // Existing lines are dropped and rebuilt by Fill, so line numbers restart at 1 on
            // every save.
            p.Lines.Clear();
        }
        else
        {
            // The serializable transaction covers reading and incrementing the counter, so two new
            // drafts saved at the same time cannot take the same number.
            await using var tx=await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
            // The counter is stored as text; if it is missing or cannot be parsed, numbering
            // starts at 1.
            var next=await db.Settings.FirstOrDefaultAsync(s=>s.Key=="purchase.next"); int n=next!=null&&int.TryParse(next.Value,out var v)?v:1;
            if(next==null)db.Settings.Add(new() { Key="purchase.next",Value=(n+1).ToString()}); else next.Value=(n+1).ToString();
            // The number is zero-padded to six digits, so n = 42 gives PU-000042.
            p=new PurchaseInvoice{Number=$"PU-{n:000000}",CreatedBy=session.User?.UserName??"",CreatedAtUtc=clock.UtcNow,Status=PurchaseStatus.Draft};
            // The first save stores the invoice and assigns p.Id; the audit entry is then saved
            // and committed in the same transaction.
            db.Purchases.Add(p); Fill(p,input); await db.SaveChangesAsync(); audit.Add(db,"purchase.saved","Purchase",p.Number,$"draft {p.Total}"); await db.SaveChangesAsync(); await tx.CommitAsync(); return Result<int>.Success(p.Id);
        }
        Fill(p,input); audit.Add(db,"purchase.saved","Purchase",p.Number,$"draft {p.Total}");
        // A concurrency conflict during an update comes back as err.purchase.changed.
        try{await db.SaveChangesAsync();return Result<int>.Success(p.Id);}catch(DbUpdateConcurrencyException){return Result<int>.Fail("err.purchase.changed");}
    }
    /// <summary>
    /// Checks a draft before it is stored: an active supplier, an invoice discount within the
    /// discounted subtotal, and lines of known products with a positive quantity (whole for whole
    /// units), a cost and discount that fit, a batch number for batch products, one serial per unit
    /// for serial products, and a variant of the line's own product.
    /// </summary>
    private static async Task<Result> ValidateAsync(IAppDbContext db, PurchaseInput input)
    {
        if(!await db.Suppliers.AnyAsync(s=>s.Id==input.SupplierId&&s.IsActive))return Result.Fail("err.purchase.supplier");
        var t=Calculate(input.Lines,input.InvoiceDiscount);
        if(input.InvoiceDiscount<0||input.InvoiceDiscount>t.Subtotal-t.LineDiscounts)return Result.Fail("err.purchase.discount");
        var ids=input.Lines.Select(l=>l.ProductId).Distinct().ToList();
        var products=await db.Products.AsNoTracking().Include(p=>p.Unit).Include(p=>p.Variants).Where(p=>ids.Contains(p.Id)).ToDictionaryAsync(p=>p.Id);
        foreach(var l in input.Lines)
        {
            if(!products.TryGetValue(l.ProductId,out var product))return Result.Fail("err.notFound");
            if(l.Qty<=0)return Result.Fail("err.stock.qty");
            if(!product.Unit.AllowsDecimal&&l.Qty!=decimal.Truncate(l.Qty))return Result.Fail("err.stock.wholeUnits");
            if(l.UnitCost<0)return Result.Fail("err.purchase.cost");
            if(l.Discount<0||l.Discount>R(l.Qty*l.UnitCost))return Result.Fail("err.purchase.discount");
            if(l.VariantId is {} vid&&product.Variants.All(v=>v.Id!=vid))return Result.Fail("err.stock.variant");
            if(product.Tracking==TrackingType.Batch&&string.IsNullOrWhiteSpace(l.BatchNo))return Result.Fail("err.stock.batch");
            if(product.Tracking==TrackingType.Serial&&(l.Serials is null||l.Serials.Count!=l.Qty||l.Serials.Distinct().Count()!=l.Serials.Count))return Result.Fail("err.serial.count");
        }
        return Result.Success;
    }
    /// <summary>
    /// Copies the header fields and turns blank texts into null. Line Net and Tax are computed
    /// exactly as in Calculate, so the stored lines add up to the stored header totals.
    /// </summary>
    private static void Fill(PurchaseInvoice p, PurchaseInput input)
    {
        var t=Calculate(input.Lines,input.InvoiceDiscount);
        p.SupplierId=input.SupplierId; p.SupplierInvoiceNo=string.IsNullOrWhiteSpace(input.SupplierInvoiceNo)?null:input.SupplierInvoiceNo.Trim();
        p.InvoiceDate=input.InvoiceDate; p.DueDate=input.DueDate; p.InvoiceDiscount=input.InvoiceDiscount; p.Notes=string.IsNullOrWhiteSpace(input.Notes)?null:input.Notes.Trim();
        p.Subtotal=t.Subtotal; p.LineDiscounts=t.LineDiscounts; p.Tax=t.Tax; p.Total=t.Total;
        var no=0;
        foreach(var l in input.Lines)
        {
            var gross=R(l.Qty*l.UnitCost);
            p.Lines.Add(new PurchaseLine{LineNo=++no,ProductId=l.ProductId,VariantId=l.VariantId,Qty=l.Qty,UnitCost=l.UnitCost,Discount=l.Discount,
                TaxPercent=l.TaxPercent,Net=gross-l.Discount,Tax=R((gross-l.Discount)*l.TaxPercent/100),BatchNo=string.IsNullOrWhiteSpace(l.BatchNo)?null:l.BatchNo.Trim(),
                ProductionDate=l.ProductionDate,ExpiryDate=l.ExpiryDate,Serials=l.Serials is [_,..] ? string.Join("\n",l.Serials.Select(s=>s.Trim())) : null});
        }
    }
    /// <summary>
    /// Rule failures are thrown as StockRuleException with an error key inside the ledger callback
    /// rather than returned directly.
    /// </summary>
    public async Task<Result> ReceiveAsync(int id)
    {
        if(!session.Has("purchases.manage"))return Result.Fail("err.permission");
        return await StockLedger.RunAsync(factory, async db =>
        {
            var p = await db.Purchases.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id) ?? throw new StockRuleException("err.notFound");
            if (p.Status != PurchaseStatus.Draft) throw new StockRuleException("err.purchase.notDraft");
            // The supplier must still be active when the goods arrive, even if it was active when
            // the draft was saved.
            if (!await db.Suppliers.AnyAsync(s => s.Id == p.SupplierId && s.IsActive)) throw new StockRuleException("err.purchase.supplier");
            var net = p.Lines.Sum(n => n.Net);
            var discount = p.InvoiceDiscount;
            var ordered = p.Lines.OrderBy(u => u.LineNo).ToList();
            for (var i = 0; i < ordered.Count; i++)
            {
                var l = ordered[i];
                // Each line gets a rounded share in proportion to its net, and the last line takes
                // what is left, so the shares always add up to the invoice discount. For example,
                // a discount of 10 over three nets of 1 gives 3.333, 3.333 and 3.334. When the
                // total net is zero, the first line takes the whole discount.
                var share = i == ordered.Count - 1 || net == 0 ? discount : R(p.InvoiceDiscount * l.Net / net);
                discount -= share;
                // Landed cost has four decimals and uses Math.Round's default midpoint rule; a
                // zero quantity gives 0.
                l.LandedUnitCost = l.Qty == 0 ? 0 : Math.Round((l.Net - share) / l.Qty, 4);
            }

            var ids = p.Lines.Select(n => n.ProductId).Distinct().ToList();
            var products = await db.Products.Include(x => x.Unit).Where(x => ids.Contains(x.Id)).ToDictionaryAsync(x => x.Id);
            foreach (var group in p.Lines.GroupBy(x => x.ProductId))
            {
                var product = products[group.Key];
                // On-hand stock is summed over all balances of the product, and a negative result
                // counts as zero.
                var onHand = Math.Max(0m, await db.StockBalances.Where(b => b.ProductId == product.Id).SumAsync(b => (decimal?)b.OnHand) ?? 0);
                var qty = group.Sum(x => x.Qty);
                var value = group.Sum(x => x.Qty * x.LandedUnitCost);
                // Weighted average: 10 on hand at 5 plus 10 received worth 70 gives (50 + 70) / 20
                // = 6. If on hand plus received is not positive, the cost stays the same.
                if (onHand + qty > 0) product.Cost = Math.Round((onHand * product.Cost + value) / (onHand + qty), 4);
                // The supplier is set only on products that have none yet.
                product.SupplierId ??= p.SupplierId;
            }
            foreach (var line in p.Lines.OrderBy(x => x.ProductId).ThenBy(x => x.VariantId))
            {
                var product = products[line.ProductId];
                // Serial lines post one unit for each listed serial, whatever the line's Qty says.
                if (product.Tracking == TrackingType.Serial)
                {
                    foreach (var serial in SplitSerials(line.Serials))
                    {
                        var row = await db.SerialNumbers.FirstOrDefaultAsync(s => s.ProductId == product.Id && s.Serial == serial);
                        // A serial that exists but is not in stock is reused and put back in
                        // stock; only a serial already in stock is rejected.
                        if (row is not null && row.Status == SerialStatus.InStock) throw new StockRuleException("err.serial.exists");
                        row ??= new() { ProductId = product.Id, VariantId = line.VariantId, Serial = serial, CreatedAtUtc = clock.UtcNow };
                        if (row.Id == 0) db.SerialNumbers.Add(row);
                        row.Status = SerialStatus.InStock;
                        row.VariantId = line.VariantId;
                        row.UpdatedAtUtc = clock.UtcNow;
                        // Saving gives a new serial row its Id before the ledger posting refers to
                        // it.
                        await db.SaveChangesAsync();
                        await ledger.PostAsync(db,product.Id,line.VariantId,null,row.Id,1,MovementType.Purchase,line.LandedUnitCost,null,p.Number,false);
                    }
                    continue;
                }
                int? batchId=null;
                if(product.Tracking==TrackingType.Batch)
                {
                    // Batches are matched on product, variant and batch number; a new batch is
                    // saved at once so that its Id can go on the movement.
                    var batch=await db.Batches.FirstOrDefaultAsync(b=>b.ProductId==product.Id&&b.VariantId==line.VariantId&&b.BatchNo==line.BatchNo);
                    if(batch is null){batch=new Batch{ProductId=product.Id,VariantId=line.VariantId,BatchNo=line.BatchNo!,ProductionDate=line.ProductionDate,
                        ExpiryDate=line.ExpiryDate,CreatedAtUtc=clock.UtcNow};db.Batches.Add(batch);await db.SaveChangesAsync();}
                    else if(line.ExpiryDate is {} exp&&batch.ExpiryDate is {} oldExp&&exp!=oldExp)throw new StockRuleException("err.batch.expiryMismatch");
                    batchId=batch.Id;
                }
                // Untracked lines post with no batch, and batch lines post their full quantity to
                // the matched batch.
                await ledger.PostAsync(db,product.Id,line.VariantId,batchId,null,line.Qty,MovementType.Purchase,line.LandedUnitCost,null,p.Number,false);
            }
            p.Status=PurchaseStatus.Received; p.ReceivedAtUtc=clock.UtcNow; p.ReceivedBy=session.User?.UserName;
            audit.Add(db,"purchase.received","Purchase",p.Number,$"{p.Lines.Count} lines, {p.Total}");
        });
    }
    /// <summary>
    /// Only drafts can be cancelled. No stock is touched, because drafts have posted none.
    /// </summary>
    public async Task<Result> CancelAsync(int id)
    {
        if(!session.Has("purchases.manage"))return Result.Fail("err.permission");
        await using var db=factory.Create(); var p=await db.Purchases.FirstOrDefaultAsync(x=>x.Id==id);
        if(p is null)return Result.Fail("err.notFound");
        if(p.Status!=PurchaseStatus.Draft)return Result.Fail("err.purchase.notDraft"); p.Status=PurchaseStatus.Cancelled;
        audit.Add(db,"purchase.cancelled","Purchase",p.Number); await db.SaveChangesAsync(); return Result.Success;
    }
}
