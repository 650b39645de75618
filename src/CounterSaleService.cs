/*
 * Manages Counter rows and their invoice codes. It looks counters up by trimmed, case-insensitive
 * name, creates them when missing, and gives each a code that no other counter uses. The local and
 * server Ensure methods share FindByName and AllocateInvoiceCode, and both save before returning.
 * RepairLegacyInvoiceCodes clears duplicate codes across all rows and allocates new ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Enums;

namespace POS.Data.Services;

/// <summary>
/// Each counter seat is a separate Counter row with its own invoice code (C1, C2…).
/// </summary>
public static class CounterSaleService
{
    /// <summary>Counter name from Settings, e.g. "Counter-01".</summary>
    public static string DefaultCounterName(AppConfiguration cfg)
    {
        if (!string.IsNullOrWhiteSpace(cfg.CounterName))
            return cfg.CounterName.Trim();
        // Used when the setting is blank or whitespace.
        return "Counter-01";
    }

    public static Counter? FindByName(PosDbContext db, string name)
    {
        var key = name.Trim();
        if (key.Length == 0) return null;
        // Loads every counter into memory so the comparison can trim and ignore case. A blank name
        // matches nothing.
        return db.Counters.AsEnumerable()
            .FirstOrDefault(x => string.Equals(x.CounterName?.Trim(), key, StringComparison.OrdinalIgnoreCase));
    }

    public static int EnsureLocalCounter(PosDbContext db, AppConfiguration cfg)
    {
        var name = DefaultCounterName(cfg);
        var counter = FindByName(db, name);
        if (counter == null)
        {
            counter = new Counter
            {
                CounterName = name,
                InvoiceCode = AllocateInvoiceCode(db),
                NextInvoiceNo = 1,
                IsActive = true
            };
            db.Counters.Add(counter);
            // Saved here so that CounterId is set before it is returned.
            db.SaveChanges();
            return counter.CounterId;
        }

        // An existing counter keeps its code unless the code is blank or shared with another row.
        EnsureUniqueInvoiceCode(db, counter);
        db.SaveChanges();
        return counter.CounterId;
    }

    public static Counter EnsureServerCounter(PosDbContext db, string? counterName, string? fallbackName)
    {
        // The name comes from counterName, then fallbackName, then "Counter-01", taking the first
        // that is not blank.
        var name = counterName?.Trim();
        if (string.IsNullOrWhiteSpace(name))
            name = fallbackName?.Trim();
        if (string.IsNullOrWhiteSpace(name))
            name = "Counter-01";

        var counter = FindByName(db, name);
        if (counter == null)
        {
            counter = new Counter
            {
                CounterName = name,
                InvoiceCode = AllocateInvoiceCode(db),
                NextInvoiceNo = 1,
                IsActive = true
            };
            db.Counters.Add(counter);
        }
        else
        {
            EnsureUniqueInvoiceCode(db, counter);
            // A counter found again on the server is marked active even if it was disabled.
            counter.IsActive = true;
        }

        db.SaveChanges();
        return counter;
    }

    public static int? ResolveSaleCounterId(PosDbContext db, AppConfiguration cfg)
    {
        // Sales outside counter mode carry no counter id.
        if (cfg.SystemMode != SystemMode.Counter) return null;
        return EnsureLocalCounter(db, cfg);
    }

    /// <summary>
    /// Gives the lowest free code from C1 to C99, ignoring case and blank codes and counting codes
    /// not yet saved in this context. The counter being recoded is excluded so it may keep or reuse
    /// its own code.
    /// </summary>
    public static string AllocateInvoiceCode(PosDbContext db, int? excludeCounterId = null)
    {
        // Local adds tracked counters whose new codes are not yet saved. Example: stored codes C1
        // and c3 give C2.
        var used = new HashSet<string>(
            db.Counters.AsNoTracking()
                .Where(x => excludeCounterId == null || x.CounterId != excludeCounterId)
                .Select(x => x.InvoiceCode)
                .Where(x => x != null && x != "")
                .ToList()
                .Concat(db.Counters.Local
                    .Where(x => x.CounterId != excludeCounterId && !string.IsNullOrEmpty(x.InvoiceCode))
                    .Select(x => x.InvoiceCode))
                .Select(x => x!.Trim()),
            StringComparer.OrdinalIgnoreCase);

        for (var n = 1; n < 100; n++)
        {
            var code = $"C{n}";
            if (!used.Contains(code))
                return code;
        }

        // When C1 to C99 are all taken, falls back to C plus six random uppercase hex digits,
        // which are not checked against the used codes.
        return "C" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant();
    }

    private static void EnsureUniqueInvoiceCode(PosDbContext db, Counter counter)
    {
        if (string.IsNullOrWhiteSpace(counter.InvoiceCode))
        {
            counter.InvoiceCode = AllocateInvoiceCode(db, counter.CounterId);
            return;
        }

        // Compares trimmed codes, as the repair method does.
        var dup = db.Counters.AsEnumerable()
            .Any(x => x.CounterId != counter.CounterId
                      && string.Equals(x.InvoiceCode?.Trim(), counter.InvoiceCode.Trim(), StringComparison.OrdinalIgnoreCase));
        // A duplicate in another row forces a new code for this counter, so the other row keeps
        // its code.
        if (dup)
            counter.InvoiceCode = AllocateInvoiceCode(db, counter.CounterId);
    }

    /// <summary>Fix duplicate old codes (e.g. "01") before EF sees unique index rules.</summary>
    public static void RepairLegacyInvoiceCodes(PosDbContext db)
    {
        // Ordered by CounterId so that among duplicates the lowest id keeps its code and later
        // ones are blanked.
        var counters = db.Counters.OrderBy(x => x.CounterId).ToList();
        if (counters.Count == 0) return;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var counter in counters)
        {
            if (string.IsNullOrWhiteSpace(counter.InvoiceCode))
                continue;
            // Example: ids 1, 2 and 3 have codes "01", "01 " and "C1". Id 2 is blanked here and
            // later gets C2, since id 1's 01 and id 3's C1 stay in use.
            if (!seen.Add(counter.InvoiceCode.Trim()))
                counter.InvoiceCode = "";
        }

        foreach (var counter in counters)
        {
            if (string.IsNullOrWhiteSpace(counter.InvoiceCode))
            {
                // Codes given earlier in this loop are unsaved; the allocation counts them too.
                counter.InvoiceCode = AllocateInvoiceCode(db, counter.CounterId);
                seen.Add(counter.InvoiceCode);
            }
        }

        db.SaveChanges();
    }
}
