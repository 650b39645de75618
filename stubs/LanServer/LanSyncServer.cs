// Stand-in for the server POS's LAN sync endpoint, which is not part of this library. It takes the
// sales that CounterLanSales posts and keeps them in memory; it updates no stock and no database.
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;

namespace POS.Stubs.LanServer;

public class LanSyncServer
{
    private readonly HttpListener _listener = new();

    /// <summary>The sales taken so far, as the JSON the counter sent.</summary>
    public ConcurrentQueue<JsonElement> Sales { get; } = new();

    public void Start(int port)
    {
        _listener.Prefixes.Add($"http://+:{port}/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public void Stop() => _listener.Close();

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            using var response = context.Response;
            if (context.Request.HttpMethod != "POST" || context.Request.Url?.AbsolutePath != "/api/lan/sync/sale")
            {
                response.StatusCode = 404;
                continue;
            }

            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var answer = TakeSale(await reader.ReadToEndAsync());
            var bytes = Encoding.UTF8.GetBytes(answer);
            response.ContentType = "application/json";
            await response.OutputStream.WriteAsync(bytes);
        }
    }

    private string TakeSale(string body)
    {
        JsonElement sale;
        int lines;
        string line;
        try
        {
            sale = JsonDocument.Parse(body).RootElement.Clone();
            lines = sale.GetProperty("details").GetArrayLength();
            line = $"Sale {sale.GetProperty("invoiceNo")} from {sale.GetProperty("counterName")}: " +
                   $"{lines} lines, grand total {sale.GetProperty("grandTotal")}";
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return Failure("The body is not a sale in JSON.");
        }
        if (lines == 0)
            return Failure("The sale has no lines.");

        Sales.Enqueue(sale);
        Console.WriteLine(line);
        return "{\"success\":true}";
    }

    private static string Failure(string message) =>
        JsonSerializer.Serialize(new { success = false, message });
}
