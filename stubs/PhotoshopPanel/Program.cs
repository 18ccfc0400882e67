// A plain stand-in for the PelveNor panel inside Photoshop, which can't run here. It connects to the
// app's Photoshop bridge (PelveNor.Core.Services.PhotoshopBridgeService) on 127.0.0.1, takes its
// line-delimited JSON commands, checks that each file it is told to place exists, records each
// placement (file, blend mode, linked, group) as one JSON line in a file, and answers success or
// the error. Nothing is drawn into any document.
//
// Usage: PhotoshopPanel <port> <record-file>
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelveNor.Stubs.PhotoshopPanel;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("Usage: PhotoshopPanel <port> <record-file>");
            return 2;
        }
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        await PanelStandIn.RunAsync(port, args[1], cts.Token);
        return 0;
    }
}

/// <summary>The panel's work, callable in-process so tests can connect it and let it leave.</summary>
public static class PanelStandIn
{
    /// <summary>
    /// Connects (retrying until the app listens, as the real panel does), serves commands until
    /// the bridge closes the connection or <paramref name="ct"/> is cancelled, then returns.
    /// </summary>
    public static async Task RunAsync(int port, string recordPath, CancellationToken ct)
    {
        using var client = new TcpClient();
        while (true)
        {
            try
            {
                await client.ConnectAsync("127.0.0.1", port, ct);
                break;
            }
            catch (SocketException)
            {
                await Task.Delay(500, ct);
            }
        }

        var utf8 = new UTF8Encoding(false);
        using var stream = client.GetStream();
        using var reader = new StreamReader(stream, utf8);
        using var writer = new StreamWriter(stream, utf8) { NewLine = "\n", AutoFlush = true };
        try
        {
            while (await reader.ReadLineAsync(ct) is { } line)
            {
                var request = JsonNode.Parse(line)!.AsObject();
                var answer = Handle(request, recordPath);
                answer["id"] = request["id"]?.DeepClone();
                await writer.WriteLineAsync(answer.ToJsonString().AsMemory(), ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Leaving: disposing the client closes the connection, which the bridge sees.
        }
    }

    private static JsonObject Handle(JsonObject request, string recordPath)
    {
        switch (request["command"]?.GetValue<string>())
        {
            case "ping":
            case "bringToFront":
                return Ok(0);
            case "place":
            {
                var item = Placement.From(request, group: null);
                if (!File.Exists(item.File)) return Error($"File not found: {item.File}");
                Record(recordPath, new[] { item });
                return Ok(1);
            }
            case "placeBatch":
            {
                var group = request["group"]?.GetValue<string>();
                var items = request["items"]!.AsArray()
                    .Select(n => Placement.From(n!.AsObject(), group)).ToList();
                // Every file is checked before any is placed, so a failed batch leaves no layers.
                var missing = items.FirstOrDefault(i => !File.Exists(i.File));
                if (missing != null) return Error($"File not found: {missing.File}");
                Record(recordPath, items);
                return Ok(items.Count);
            }
            default:
                return Error($"Unknown command: {request["command"]}");
        }
    }

    private static void Record(string recordPath, IEnumerable<Placement> items)
    {
        File.AppendAllLines(recordPath, items.Select(i => JsonSerializer.Serialize(i)));
    }

    private static JsonObject Ok(int placed) => new() { ["ok"] = true, ["placed"] = placed };

    private static JsonObject Error(string message) => new() { ["ok"] = false, ["error"] = message };

    /// <summary>One placed layer as recorded: file, blend mode, linked or embedded, layer group.</summary>
    public sealed record Placement(string File, string BlendMode, bool Linked, string? Group)
    {
        public static Placement From(JsonObject o, string? group) => new(
            o["file"]!.GetValue<string>(),
            o["blendMode"]?.GetValue<string>() ?? "Normal",
            o["linked"]?.GetValue<bool>() ?? false,
            group);
    }
}
