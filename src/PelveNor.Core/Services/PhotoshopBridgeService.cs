using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelveNor.Core.Integration;
using PelveNor.Core.Models;

namespace PelveNor.Core.Services;

/// <summary>
/// The Photoshop panel bridge. The panel running inside Photoshop connects to this loopback TCP
/// listener and takes commands from the app. Protocol: one JSON object per line (UTF-8) each way.
/// A request carries an "id" and a "command" ("place", "placeBatch", "bringToFront", "ping");
/// the panel answers each with the same "id", "ok" and either "placed" (count) or "error".
/// Only one panel is served at a time; a newer connection replaces the older one, so a panel
/// reloaded inside Photoshop takes over at once.
/// </summary>
public sealed class PhotoshopBridgeService : IPhotoshopBridge, IDisposable
{
    /// <summary>Used when the app's setting gives no port; next to the local API's 53917-53919.</summary>
    public const int DefaultPort = 53920;

    // Placing large files or many layers is slow inside Photoshop, so answers get a long wait.
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(60);

    private readonly int _requestedPort;
    private readonly object _stateLock = new();
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonObject>> _pending = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private PanelConnection? _panel;
    private bool _reportedConnected;
    private string? _startError;
    private long _nextId;
    private int _disposed;

    /// <summary>Raised with the new state only when a panel connects or the connected one leaves.</summary>
    public event Action<bool>? ConnectionChanged;

    /// <summary>True while a panel is connected.</summary>
    public bool IsConnected => Volatile.Read(ref _panel) != null;

    /// <summary>The port listened on once started (the requested one, or the one chosen for 0).</summary>
    public int? Port { get; private set; }

    public PhotoshopBridgeService(int port = DefaultPort)
    {
        _requestedPort = port;
    }

    public void Start()
    {
        if (_listener != null || Volatile.Read(ref _disposed) != 0) return;
        var listener = new TcpListener(IPAddress.Loopback, _requestedPort);
        try
        {
            listener.Start();
        }
        catch (SocketException ex)
        {
            // A busy port must not stop the app from starting; placing then reports why.
            _startError = $"The Photoshop bridge could not listen on port {_requestedPort}: {ex.Message}";
            return;
        }
        _listener = listener;
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _ = Task.Run(() => AcceptLoopAsync(listener, ct));
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(ct);
            }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { if (ct.IsCancellationRequested) return; continue; }

            var panel = new PanelConnection(client);
            PanelConnection? replaced;
            lock (_stateLock)
            {
                replaced = _panel;
                _panel = panel;
            }
            replaced?.Close();
            UpdateConnectionState();
            _ = Task.Run(() => ReadLoopAsync(panel, ct));
        }
    }

    private async Task ReadLoopAsync(PanelConnection panel, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var line = await panel.Reader.ReadLineAsync(ct);
                if (line == null) break; // the panel closed the connection
                JsonObject? answer;
                try { answer = JsonNode.Parse(line) as JsonObject; }
                catch (JsonException) { continue; } // a garbled line answers nothing
                if (answer?["id"] is JsonValue idValue && idValue.TryGetValue<long>(out var id)
                    && _pending.TryRemove(id, out var waiter))
                    waiter.TrySetResult(answer);
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException
                                       or OperationCanceledException)
        {
            // A reset or a closed stream ends this connection the same way as a clean close.
        }
        Drop(panel);
    }

    /// <summary>Forgets a panel that left; requests still waiting on it are released as failures.</summary>
    private void Drop(PanelConnection panel)
    {
        bool wasCurrent;
        lock (_stateLock)
        {
            wasCurrent = ReferenceEquals(_panel, panel);
            if (wasCurrent) _panel = null;
        }
        panel.Close();
        if (!wasCurrent) return;
        FailPending();
        UpdateConnectionState();
    }

    private void FailPending()
    {
        foreach (var id in _pending.Keys)
            if (_pending.TryRemove(id, out var waiter))
                waiter.TrySetException(new IOException("The Photoshop panel disconnected."));
    }

    /// <summary>
    /// Raises ConnectionChanged when the state differs from the last one reported. The lock keeps
    /// the events in order when the accept loop, a read loop and the polling timer race.
    /// </summary>
    private void UpdateConnectionState()
    {
        lock (_stateLock)
        {
            var now = _panel != null;
            if (now == _reportedConnected) return;
            _reportedConnected = now;
            ConnectionChanged?.Invoke(now);
        }
    }

    /// <summary>
    /// Called from a timer thread: notices a panel whose socket died without a clean close (a
    /// crashed Photoshop) and reports any change not yet reported. A panel that was running
    /// before the app reconnects by itself, which the accept loop picks up.
    /// </summary>
    public void RefreshConnectionStatus()
    {
        var panel = Volatile.Read(ref _panel);
        if (panel != null && !panel.IsAlive()) Drop(panel);
        else UpdateConnectionState();
    }

    public Task<Result<bool>> PlaceAssetAsync(
        string filePath,
        BlendMode blendMode,
        bool autoScale = true,
        bool linked = false)
    {
        return SendAsync(new JsonObject
        {
            ["command"] = "place",
            ["file"] = filePath,
            ["blendMode"] = blendMode.ToString(),
            ["autoScale"] = autoScale,
            ["linked"] = linked,
        }, _ => true);
    }

    public Task<Result<int>> PlaceBatchAsync(
        IReadOnlyList<(string filePath, BlendMode blendMode, bool linked)> assets,
        string groupName = "PelveNor")
    {
        var items = new JsonArray();
        foreach (var (filePath, blendMode, linked) in assets)
            items.Add(new JsonObject
            {
                ["file"] = filePath,
                ["blendMode"] = blendMode.ToString(),
                ["linked"] = linked,
            });
        return SendAsync(new JsonObject
        {
            ["command"] = "placeBatch",
            ["group"] = groupName,
            ["items"] = items,
        }, answer => answer["placed"]?.GetValue<int>() ?? assets.Count);
    }

    /// <summary>Success only when a panel is connected and answers a ping.</summary>
    public Task<Result<bool>> IsConnectedAsync()
    {
        return SendAsync(new JsonObject { ["command"] = "ping" }, _ => true);
    }

    /// <summary>Asks the panel to raise the Photoshop window; nothing happens without a panel.</summary>
    public void BringToFront()
    {
        if (!IsConnected) return;
        // The caller does not wait for Photoshop; the answer only matters to the log-less panel.
        _ = SendAsync(new JsonObject { ["command"] = "bringToFront" }, _ => true);
    }

    private async Task<Result<T>> SendAsync<T>(JsonObject request, Func<JsonObject, T> readValue)
    {
        var panel = Volatile.Read(ref _panel);
        if (panel == null)
            return Result<T>.Failure(_startError ?? "Photoshop is not connected: open the PelveNor panel in Photoshop.");

        var id = Interlocked.Increment(ref _nextId);
        request["id"] = id;
        var waiter = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = waiter;
        try
        {
            await panel.WriteLineAsync(request.ToJsonString());
            var answer = await waiter.Task.WaitAsync(AnswerTimeout);
            if (answer["ok"]?.GetValue<bool>() != true)
                return Result<T>.Failure(answer["error"]?.GetValue<string>() ?? "Photoshop refused the command.");
            return Result<T>.Success(readValue(answer));
        }
        catch (TimeoutException ex)
        {
            return Result<T>.Failure("Photoshop did not answer in time.", ex);
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException)
        {
            // "ok", "placed" or "error" of the wrong JSON type.
            return Result<T>.Failure("Photoshop sent an unreadable answer.", ex);
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
            Drop(panel);
            return Result<T>.Failure("The connection to Photoshop was lost.", ex);
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
        try { _listener?.Stop(); } catch (SocketException) { }
        PanelConnection? panel;
        lock (_stateLock)
        {
            panel = _panel;
            _panel = null;
        }
        panel?.Close();
        // No ConnectionChanged here: the app is closing, only the waiting callers are released.
        FailPending();
        _cts?.Dispose();
    }

    /// <summary>One connected panel: its socket and a line reader/writer over it.</summary>
    private sealed class PanelConnection
    {
        private readonly TcpClient _client;
        private readonly StreamWriter _writer;
        private readonly SemaphoreSlim _writeGate = new(1, 1);

        public StreamReader Reader { get; }

        public PanelConnection(TcpClient client)
        {
            _client = client;
            var stream = client.GetStream();
            var utf8 = new UTF8Encoding(false);
            Reader = new StreamReader(stream, utf8);
            _writer = new StreamWriter(stream, utf8) { NewLine = "\n", AutoFlush = true };
        }

        // Commands from the UI and the timer may overlap; lines must not interleave.
        public async Task WriteLineAsync(string line)
        {
            await _writeGate.WaitAsync();
            try { await _writer.WriteLineAsync(line); }
            finally { _writeGate.Release(); }
        }

        /// <summary>
        /// A socket that polls readable with nothing to read has been closed by the other side.
        /// </summary>
        public bool IsAlive()
        {
            try
            {
                var socket = _client.Client;
                return socket.Connected && !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                return false;
            }
        }

        public void Close() => _client.Dispose();
    }
}
