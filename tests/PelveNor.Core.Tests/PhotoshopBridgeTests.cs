/*
 * These tests run the real PhotoshopBridgeService on a port the OS assigns and connect
 * PanelStandIn to it over loopback. The panel writes each placement it receives as one JSON line
 * in placed.jsonl, and ReadRecord reads those lines back. ConnectPanelAsync starts the panel and
 * returns its running task once the bridge reports a connection. Cancelling _panelLeaves makes the
 * panel disconnect, and the ConnectionChanged events are recorded in _changes.
 */
using System.Text.Json;
using PelveNor.Core.Models;
using PelveNor.Core.Services;
using PelveNor.Stubs.PhotoshopPanel;
using Xunit;

namespace PelveNor.Core.Tests;

/// <summary>The real bridge with the panel stand-in connected to it on loopback.</summary>
public sealed class PhotoshopBridgeTests : IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private readonly string _dir = Directory.CreateTempSubdirectory("pelvenor-ps-").FullName;
    /// <summary>
    /// Port 0 lets the OS choose the port, and the panel later reads the chosen one from
    /// _bridge.Port.
    /// </summary>
    private readonly PhotoshopBridgeService _bridge = new(port: 0);
    private readonly List<bool> _changes = new();
    private readonly CancellationTokenSource _panelLeaves = new();

    private string RecordPath => Path.Combine(_dir, "placed.jsonl");

    public PhotoshopBridgeTests()
    {
        _bridge.ConnectionChanged += connected => { lock (_changes) _changes.Add(connected); };
        _bridge.Start();
    }

    public void Dispose()
    {
        _panelLeaves.Cancel();
        _bridge.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task Panel_Connects_PlacesBatchInOrder_AndLeaves()
    {
        // Before any panel has connected, the connection check must fail.
        Assert.False((await _bridge.IsConnectedAsync()).IsSuccess);
        var light = WriteFile("light leak.png");
        var dust = WriteFile("dust.png");

        var panel = await ConnectPanelAsync();
        Assert.True((await _bridge.IsConnectedAsync()).IsSuccess);

        var placed = await _bridge.PlaceBatchAsync(
            new[] { (light, BlendMode.Screen, false), (dust, BlendMode.Multiply, true) }, "Light Leaks");

        Assert.True(placed.IsSuccess, placed.Error);
        // Two placements are reported, and they must arrive in the order sent, each carrying the
        // group name.
        Assert.Equal(2, placed.Value);
        Assert.Equal(
            new[]
            {
                new PanelStandIn.Placement(light, "Screen", false, "Light Leaks"),
                new PanelStandIn.Placement(dust, "Multiply", true, "Light Leaks"),
            },
            ReadRecord());

        _panelLeaves.Cancel();
        await panel;
        // Waits for the disconnect event, then checks that RefreshConnectionStatus raises no
        // further change: exactly one true followed by one false.
        await WaitUntil(() => { lock (_changes) return _changes.Count == 2; });
        _bridge.RefreshConnectionStatus();
        lock (_changes) Assert.Equal(new[] { true, false }, _changes);
        Assert.False((await _bridge.IsConnectedAsync()).IsSuccess);
    }

    [Fact]
    public async Task MissingFile_IsReportedAsFailure_AndNothingPlaced()
    {
        var present = WriteFile("glow.png");
        var missing = Path.Combine(_dir, "gone.png");
        await ConnectPanelAsync();

        var single = await _bridge.PlaceAssetAsync(missing, BlendMode.Screen);
        var batch = await _bridge.PlaceBatchAsync(
            new[] { (present, BlendMode.Screen, false), (missing, BlendMode.Overlay, false) });

        Assert.False(single.IsSuccess);
        Assert.Contains("gone.png", single.Error);
        Assert.False(batch.IsSuccess);
        Assert.Contains("gone.png", batch.Error);
        // No placement may be recorded, not even the file that exists.
        Assert.Empty(ReadRecord());
    }

    private async Task<Task> ConnectPanelAsync()
    {
        // The outer task completes once the bridge sees the connection; the returned inner task
        // keeps running until _panelLeaves is cancelled.
        var panel = Task.Run(() => PanelStandIn.RunAsync(_bridge.Port!.Value, RecordPath, _panelLeaves.Token));
        await WaitUntil(() => _bridge.IsConnected);
        return panel;
    }

    private string WriteFile(string name)
    {
        var path = Path.Combine(_dir, name);
        // A one-byte file is enough here, because the record compares paths only.
        File.WriteAllBytes(path, new byte[] { 1 });
        return path;
    }

    private List<PanelStandIn.Placement> ReadRecord() =>
        File.Exists(RecordPath)
            ? File.ReadAllLines(RecordPath).Select(l => JsonSerializer.Deserialize<PanelStandIn.Placement>(l)!).ToList()
            : new();

    private static async Task WaitUntil(Func<bool> condition)
    {
        // Polls every 20 ms and fails the test after 10 seconds.
        var deadline = DateTime.UtcNow + Wait;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(20);
        }
    }
}
