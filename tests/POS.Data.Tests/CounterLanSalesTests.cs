using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Data.Services;
using POS.Stubs.LanServer;
using Xunit;

namespace POS.Data.Tests;

public sealed class CounterLanSalesTests : IDisposable
{
    private readonly TestDb _testDb = new();
    private readonly LanSyncServer _server = new();
    /// <summary>
    /// Field initializers run before the constructor body, so _config can already use this port.
    /// </summary>
    private readonly int _port = FreePort();
    private readonly AppConfiguration _config;

    public CounterLanSalesTests()
    {
        _config = new AppConfiguration
        {
            SystemMode = SystemMode.Counter, CounterName = "Till-7", ServerIp = "localhost", ApiPort = _port
        };
        // TryPushCompletedSale gets only the factory, so the Settings row must be in the database.
        // SetConfig later edits this same single row.
        using var db = _testDb.Factory.CreateDbContext();
        db.Configurations.Add(_config);
        db.SaveChanges();
    }

    public void Dispose()
    {
        _server.Stop();
        _testDb.Dispose();
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick an unused port. Reading LocalEndpoint after Start gives the port
        // it chose.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private void SetConfig(Action<AppConfiguration> change)
    {
        using var db = _testDb.Factory.CreateDbContext();
        // First() is enough because the constructor added exactly one Settings row.
        change(db.Configurations.First());
        db.SaveChanges();
    }

    /// <summary>
    /// This builds a sale without saving it, with ten per line. For example, lines = 2 gives items
    /// 1 and 2 at 10 each and a GrandTotal of 20. lines = 0 gives an empty Details list.
    /// </summary>
    private Sale NewSale(string invoiceNo, int lines, SaleStatus status = SaleStatus.Completed) => new()
    {
        InvoiceNo = invoiceNo,
        SaleDate = DateTime.Now,
        UserId = 1,
        GrandTotal = 10m * lines,
        Status = status,
        Details = Enumerable.Range(1, lines)
            .Select(i => new SaleDetail { ItemId = i, Qty = 1, SaleRate = 10m, Amount = 10m }).ToList()
    };

    private int SaveSale(string invoiceNo, int lines)
    {
        using var db = _testDb.Factory.CreateDbContext();
        var sale = NewSale(invoiceNo, lines);
        db.Sales.Add(sale);
        db.SaveChanges();
        return sale.SaleId;
    }

    /// <summary>
    /// Filtering by invoice number tells apart sales pushed in the same test, such as C1-4 and
    /// C1-5.
    /// </summary>
    private List<JsonElement> Received(string invoiceNo) =>
        _server.Sales.Where(x => x.GetProperty("invoiceNo").GetString() == invoiceNo).ToList();

    [Fact]
    public void TryPushCompletedSale_DeliversTheSavedSaleToTheServer()
    {
        _server.Start(_port);
        var saleId = SaveSale("C1-1", 2);

        // Null means success. The expected counterName is the Settings name "Till-7", since the
        // saved sale sets no CounterId.
        Assert.Null(CounterLanSales.TryPushCompletedSale(_testDb.Factory, saleId));

        var sale = Assert.Single(Received("C1-1"));
        Assert.Equal("Till-7", sale.GetProperty("counterName").GetString());
        Assert.Equal(saleId, sale.GetProperty("saleId").GetInt32());
        Assert.Equal(2, sale.GetProperty("details").GetArrayLength());
    }

    [Fact]
    public void TryPushCompletedSale_ReportsWhyASaleWasNotTaken()
    {
        var saleId = SaveSale("C1-2", 1);
        // The server is not started yet, so the push cannot connect.
        Assert.Equal("Cannot reach server POS to save sale.", CounterLanSales.TryPushCompletedSale(_testDb.Factory, saleId));

        _server.Start(_port);
        Assert.Equal("The sale has no lines.", CounterLanSales.TryPushCompletedSale(_testDb.Factory, SaveSale("C1-3", 0)));
        // Id 999 was never saved.
        Assert.Equal("Sale not found for LAN push.", CounterLanSales.TryPushCompletedSale(_testDb.Factory, 999));

        // A ServerIp of only whitespace counts as missing.
        SetConfig(x => x.ServerIp = " ");
        Assert.Equal("Server IP missing. Cannot update server stock.", CounterLanSales.TryPushCompletedSale(_testDb.Factory, saleId));

        SetConfig(x => (x.ServerIp, x.SystemMode) = ("localhost", SystemMode.Server));
        Assert.Null(CounterLanSales.TryPushCompletedSale(_testDb.Factory, saleId));
        Assert.Empty(_server.Sales);
    }

    [Fact]
    public void TryPushDraftSale_SendsOnlyACompletedSale()
    {
        _server.Start(_port);

        // A draft also gives null, just like a success, so only the queue shows that it was not
        // sent.
        Assert.Null(CounterLanSales.TryPushDraftSale(NewSale("C1-4", 1, SaleStatus.Draft), _config));
        Assert.Null(CounterLanSales.TryPushDraftSale(NewSale("C1-5", 1), _config));

        Assert.Empty(Received("C1-4"));
        Assert.Single(Received("C1-5"));
    }

    [Fact]
    public async Task PushAfterLocalSave_DeliversInTheBackground()
    {
        _server.Start(_port);
        var saleId = SaveSale("C1-6", 2);

        // The call returns at once, so the test polls up to 100 × 100 ms, which is 10 seconds.
        CounterLanSales.PushAfterLocalSave(_testDb.Factory, saleId);

        for (var i = 0; i < 100 && Received("C1-6").Count == 0; i++)
            await Task.Delay(100);
        Assert.Single(Received("C1-6"));
    }

    [Fact]
    public async Task PushAfterLocalSave_WritesAnAuditEntryWhenEveryTryFails()
    {
        // The server is never started, so every try fails. The loop checks once a second for up to
        // 120 seconds for the audit row, whose Details must begin with "SaleId N: ".
        var saleId = SaveSale("C1-7", 1);

        CounterLanSales.PushAfterLocalSave(_testDb.Factory, saleId);

        AuditLog? entry = null;
        for (var i = 0; i < 120 && entry == null; i++)
        {
            await Task.Delay(1000);
            using var db = _testDb.Factory.CreateDbContext();
            entry = db.AuditLogs.FirstOrDefault();
        }
        Assert.NotNull(entry);
        Assert.Equal(("LAN sale push failed", "Sale"), (entry.Action, entry.Module));
        Assert.StartsWith($"SaleId {saleId}: ", entry.Details);
    }
}
