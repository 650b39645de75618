/*
 * Checks how counters and their invoice codes are found, created, reactivated and recoded. Each
 * test uses one shared context over its own fresh temporary database. Because _db is reused, added
 * and found counters stay tracked, so Find returns those same instances within a test.
 */
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Data.Services;
using Xunit;

namespace POS.Data.Tests;

public sealed class CounterSaleServiceTests : IDisposable
{
    private readonly TestDb _testDb = new();
    private readonly PosDbContext _db;

    public CounterSaleServiceTests() => _db = _testDb.Factory.CreateDbContext();

    public void Dispose()
    {
        _db.Dispose();
        _testDb.Dispose();
    }

    private Counter AddCounter(string name, string? code, bool active = true)
    {
        // Saving at once sets CounterId, and each counter starts at invoice number 1.
        var counter = new Counter { CounterName = name, InvoiceCode = code, NextInvoiceNo = 1, IsActive = active };
        _db.Counters.Add(counter);
        _db.SaveChanges();
        return counter;
    }

    [Fact]
    public void ResolveSaleCounterId_RegistersThisSeatWithTheLowestFreeCode()
    {
        // C2 is taken, so the new seat is expected to get C1, the lowest free code, with its name
        // trimmed to "Till-A".
        AddCounter("Back office", "C2");
        var counterMode = new AppConfiguration { SystemMode = SystemMode.Counter, CounterName = " Till-A " };

        var id = CounterSaleService.ResolveSaleCounterId(_db, counterMode);

        var counter = _db.Counters.Find(id)!;
        Assert.Equal(("Till-A", "C1", true), (counter.CounterName, counter.InvoiceCode, counter.IsActive));
        // The name match ignores case and surrounding spaces: "till-a" finds the same counter and
        // adds no row.
        Assert.Equal(id, CounterSaleService.ResolveSaleCounterId(_db, new AppConfiguration
        {
            SystemMode = SystemMode.Counter, CounterName = "till-a"
        }));
        // A blank name falls back to "Counter-01" and takes C3, since C1 and C2 are in use.
        var blankName = CounterSaleService.ResolveSaleCounterId(_db, new AppConfiguration
        {
            SystemMode = SystemMode.Counter, CounterName = "  "
        });
        Assert.Equal(("Counter-01", "C3"), (_db.Counters.Find(blankName)!.CounterName, _db.Counters.Find(blankName)!.InvoiceCode));
        // Server mode gives null and adds no counter, so the count stays at three: C2, C1 and C3.
        Assert.Null(CounterSaleService.ResolveSaleCounterId(_db, new AppConfiguration
        {
            SystemMode = SystemMode.Server, CounterName = "Till-B"
        }));
        Assert.Equal(3, _db.Counters.Count());
    }

    [Fact]
    public void EnsureServerCounter_FallsBackOnNamesReactivatesAndRecodesSharedCodes()
    {
        var first = AddCounter("Till-1", "C1");
        var sharing = AddCounter("Till-2", " c1 ", active: false);

        // A blank first name falls back to the trimmed second one, and when both are blank the
        // result is "Counter-01".
        Assert.Equal("Till-9", CounterSaleService.EnsureServerCounter(_db, " ", " Till-9 ").CounterName);
        Assert.Equal("Counter-01", CounterSaleService.EnsureServerCounter(_db, null, "").CounterName);
        // "TILL-2" matches the inactive "Till-2" without regard to case. Its code " c1 " equals
        // Till-1's C1 once trimmed and upper-cased, so the reactivated counter is given a new code
        // while the older counter keeps C1.
        var reactivated = CounterSaleService.EnsureServerCounter(_db, "TILL-2", null);

        Assert.Equal(sharing.CounterId, reactivated.CounterId);
        Assert.True(reactivated.IsActive);
        Assert.Equal("C4", reactivated.InvoiceCode);
        Assert.Equal("C1", _db.Counters.Find(first.CounterId)!.InvoiceCode);
    }

    [Fact]
    public void RepairLegacyInvoiceCodes_LeavesEveryCounterADistinctCode()
    {
        // All five codes clash once trimmed and upper-cased: three are forms of 01 and two are
        // forms of C1. The first-added counter is expected to keep its code unchanged.
        var oldest = AddCounter("A", "01");
        AddCounter("B", "01");
        AddCounter("C", " 01");
        AddCounter("D", "C1 ");
        AddCounter("E", "c1");

        CounterSaleService.RepairLegacyInvoiceCodes(_db);

        // Codes are normalised the same way here, so distinct values mean no two codes clash even
        // when case and spaces are ignored.
        var codes = _db.Counters.AsEnumerable().Select(x => x.InvoiceCode!.Trim().ToUpperInvariant()).ToList();
        Assert.Equal(codes.Count, codes.Distinct().Count());
        Assert.Equal("01", _db.Counters.Find(oldest.CounterId)!.InvoiceCode);
    }
}
