// A counter saves a completed sale and sends it to the server POS over the LAN.
// dotnet run --project examples/CounterSale -- SERVER_HOST PORT
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Data;
using POS.Data.Services;

// The file name is fixed, so every run reuses this path, and the EnsureDeleted below wipes
// whatever an earlier run left.
var path = Path.Combine(Path.GetTempPath(), "counter-sale-example.db");
var options = new DbContextOptionsBuilder<PosDbContext>().UseSqlite($"Data Source={path}").Options;
var factory = new PooledDbContextFactory<PosDbContext>(options);

int saleId;
using (var db = factory.CreateDbContext())
{
    // Deleting and then recreating gives an empty schema on each run, so no counters, sales or
    // invoice numbers carry over.
    db.Database.EnsureDeleted();
    db.Database.EnsureCreated();
    // args[0] is the server host and args[1] the port; a missing argument throws
    // IndexOutOfRangeException, and a non-numeric port throws FormatException.
    var config = new AppConfiguration
    {
        SystemMode = SystemMode.Counter,
        CounterName = "Counter-01",
        ServerIp = args[0],
        ApiPort = int.Parse(args[1])
    };
    db.Configurations.Add(config);
    // This must be saved because TryPushCompletedSale gets only the factory and a sale id, so it
    // has to find the server address in the database.
    db.SaveChanges();

    // In counter mode this gives an id, so the ! is safe to apply here. Find returns a tracked
    // Counter, so the NextInvoiceNo++ below is written by the same SaveChanges as the sale.
    var counter = db.Counters.Find(CounterSaleService.ResolveSaleCounterId(db, config))!;
    // The totals match the lines: 2 × 2.50 = 5 plus 1 × 2.50 gives 7.50. Paying 10 leaves 2.50 in
    // change.
    var sale = new Sale
    {
        InvoiceNo = $"{counter.InvoiceCode}-{counter.NextInvoiceNo++}",
        SaleDate = DateTime.Now,
        UserId = 1,
        CounterId = counter.CounterId,
        SubTotal = 7.50m,
        GrandTotal = 7.50m,
        Paid = 10m,
        ChangeAmount = 2.50m,
        Status = SaleStatus.Completed,
        Details =
        {
            new SaleDetail { ItemId = 1, Qty = 2, SaleRate = 2.50m, CostRate = 2m, Amount = 5m, Profit = 1m, LineDescription = "Bread" },
            new SaleDetail { ItemId = 2, Qty = 1, SaleRate = 2.50m, CostRate = 1.80m, Amount = 2.50m, Profit = 0.70m, LineDescription = "Milk" }
        }
    };
    db.Sales.Add(sale);
    db.SaveChanges();
    // SaveChanges has filled in the database-generated key by this point.
    saleId = sale.SaleId;
}

// A null result means the push worked; any other result is the reason it failed.
Console.WriteLine(CounterLanSales.TryPushCompletedSale(factory, saleId) ?? "sent");
