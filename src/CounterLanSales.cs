/*
 * Sends a completed sale from a counter machine to the server POS as JSON over HTTP, so the server
 * can record the same sale. Both TryPush methods check counter mode and sale state, then hand off
 * to PostSalePayload, which returns null on success and an error text otherwise.
 * PushAfterLocalSave runs TryPushCompletedSale on a background task with retries. If every attempt
 * fails, it writes the last error to the audit log.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Licensing;

namespace POS.Data.Services;

/// <summary>
/// Counters push a completed sale to the server over the local network.
/// </summary>
public static class CounterLanSales
{
    private const int DefaultLanPort = 5050;

    public static string? TryPushDraftSale(Sale sale, AppConfiguration config)
    {
        // Null here means nothing was sent and nothing is reported: the machine is outside counter
        // mode, or the sale is not completed or has no lines.
        if (config.SystemMode != SystemMode.Counter) return null;
        if (sale.Status != SaleStatus.Completed || sale.Details.Count == 0) return null;
        return PostSalePayload(config, sale);
    }

    /// <summary>Counter mode: after local commit, tell server the same sale (note / invoice).</summary>
    public static string? TryPushCompletedSale(IDbContextFactory<PosDbContext> factory, int localSaleId)
    {
        using var db = factory.CreateDbContext();
        // First throws if the configuration table is empty. The config is read again on each call,
        // so a retry picks up a changed server address.
        var config = db.Configurations.AsNoTracking().First();
        if (config.SystemMode != SystemMode.Counter)
            return null;

        // A sale with any status other than Completed gets the same not-found message as a missing
        // id.
        var sale = db.Sales
            .AsNoTracking()
            .Include(x => x.Details)
            .FirstOrDefault(x => x.SaleId == localSaleId && x.Status == SaleStatus.Completed);
        if (sale == null)
            return "Sale not found for LAN push.";

        return PostSalePayload(config, sale);
    }

    public static void PushAfterLocalSave(IDbContextFactory<PosDbContext> factory, int localSaleId)
    {
        _ = Task.Run(async () =>
        {
            string? lastErr = null;
            for (var attempt = 0; attempt < 6; attempt++)
            {
                lastErr = TryPushCompletedSale(factory, localSaleId);
                if (lastErr == null)
                    return;
                // Waits min(2 + 3 × attempt, 15) seconds: 2, 5, 8, 11, 14, then 15 after the sixth
                // attempt. A failure is therefore audited after about 55 seconds of waiting in
                // all.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(2 + attempt * 3, 15))).ConfigureAwait(false);
            }

            WritePushFailureAudit(factory, localSaleId, lastErr ?? "Unknown LAN push error.");
        });
    }

    private static void WritePushFailureAudit(IDbContextFactory<PosDbContext> factory, int saleId, string error)
    {
        // Exceptions are swallowed so that a failing audit write cannot fault the background task.
        try
        {
            using var db = factory.CreateDbContext();
            db.AuditLogs.Add(new AuditLog
            {
                Date = DateTime.Now,
                Action = "LAN sale push failed",
                Module = "Sale",
                Details = $"SaleId {saleId}: {error}"
            });
            db.SaveChanges();
        }
        catch { /* ignore */ }
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private static string? PostSalePayload(AppConfiguration config, Sale sale)
    {
        var baseUrl = config.ServerIp?.Trim();
        if (string.IsNullOrWhiteSpace(baseUrl))
            return "Server IP missing. Cannot update server stock.";

        // eventId is a new GUID on each call, so every retry sends a different one. PaymentMethod
        // is sent as its numeric enum value.
        var payload = new
        {
            eventId = Guid.NewGuid().ToString("N"),
            counterDeviceId = DeviceIdentity.Mac(),
            counterName = config.CounterName,
            saleId = sale.SaleId,
            invoiceNo = sale.InvoiceNo,
            saleDate = sale.SaleDate,
            customerId = sale.CustomerId,
            userId = sale.UserId,
            counterId = sale.CounterId,
            subTotal = sale.SubTotal,
            discount = sale.Discount,
            vat = sale.Vat,
            grandTotal = sale.GrandTotal,
            paid = sale.Paid,
            changeAmount = sale.ChangeAmount,
            paymentMethod = (int)sale.PaymentMethod,
            details = sale.Details.Select(d => new
            {
                itemId = d.ItemId,
                itemBatchId = d.ItemBatchId,
                qty = d.Qty,
                saleRate = d.SaleRate,
                costRate = d.CostRate,
                discount = d.Discount,
                amount = d.Amount,
                profit = d.Profit,
                lineDescription = d.LineDescription
            }).ToList()
        };

        var json = JsonSerializer.Serialize(payload, Json);
        using var http = new HttpClient(new HttpClientHandler { UseProxy = false, Proxy = null })
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        string? lastFailure = null;
        // Tries port 5050, then the configured ApiPort, then 5000. Distinct drops repeats, so an
        // ApiPort of 5050 gives only two tries.
        foreach (var port in new[] { DefaultLanPort, config.ApiPort, 5000 }.Distinct())
        {
            if (port is < 1 or > 65535) continue;
            // Ports that fail the connection probe are skipped without recording an error. If none
            // pass, lastFailure stays null and the generic message below is returned.
            if (!ServerReachability.CanConnect(baseUrl, port, 2500))
                continue;
            try
            {
                var url = $"http://{baseUrl}:{port}/api/lan/sync/sale";
                using var req = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                req.Headers.ExpectContinue = false;
                // Blocks on the async calls, so the caller's thread can wait up to the 20-second
                // client timeout for each port.
                var response = http.SendAsync(req).GetAwaiter().GetResult();
                var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // Success is judged from the response body, not the HTTP status code. The first
                // port that reports success ends the loop.
                if (IsSuccessJson(text))
                    return null;
                // Keeps the server's message if the body has one, else the raw body shortened. A
                // later port's failure replaces an earlier one.
                lastFailure = ExtractMessage(text) ?? TrimForUi(text);
            }
            catch (Exception ex)
            {
                lastFailure = ex.GetBaseException().Message;
            }
        }

        return lastFailure ?? "Cannot reach server POS to save sale.";
    }

    private static bool IsSuccessJson(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            // Only a JSON boolean true counts; a string "true" or a missing property is a failure.
            return doc.RootElement.TryGetProperty("success", out var success)
                   && success.ValueKind == JsonValueKind.True;
        }
        catch
        {
            // For a body that is not valid JSON, falls back to a case-insensitive text search for
            // the success flag, with or without one space after the colon.
            return text.Contains("\"success\":true", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("\"success\": true", StringComparison.OrdinalIgnoreCase);
        }
    }

    private static string TrimForUi(string text)
    {
        // A 200-character body becomes its first 160 characters plus an ellipsis.
        return text.Length > 160 ? text[..160] + "…" : text;
    }

    private static string? ExtractMessage(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Returns null for a body that is not JSON, and when message is absent or not a
            // string.
            if (doc.RootElement.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String)
                return msg.GetString();
        }
        catch { /* ignore */ }
        return null;
    }
}
