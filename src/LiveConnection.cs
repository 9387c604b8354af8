using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace TorlaVel;

// Keeps the companion's WebSocket open for the whole session: it fetches a fresh ticket for every
// connection, re-establishes the connection whenever it drops, and says goodbye when the app closes.
internal sealed class LiveConnection : IDisposable
{
    // Backed off in steps instead of hammering the server while it is unreachable.
    private static readonly TimeSpan[] ReconnectDelays =
    [
        TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60)
    ];

    // Nothing at all for this long means the connection is dead even though no close frame
    // arrived, so it is rebuilt.
    private static readonly TimeSpan SilenceTimeout = TimeSpan.FromSeconds(75);

    /// <summary>
    /// Failed keeps the backoff climbing, WasOpen resets it, Unlinked stops reconnecting for good.
    /// </summary>
    private enum Outcome { Failed, WasOpen, Unlinked }

    // Application close code the server uses when the linked account is deleted.
    private const int CloseUnlinked = 4001;

    /// <summary>
    /// Read again before every connection, so a sign-out shows up at the next reconnect.
    /// </summary>
    private readonly Func<string?> _token;
    private readonly Func<string> _language;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private CancellationTokenSource? _cts;
    private ClientWebSocket? _socket;
    private Task? _loop;

    /// <summary>
    /// Guards the remembered map and position, which callers set while the loop reads them.
    /// </summary>
    private readonly object _stateGate = new();
    private string? _mapJson;
    private string? _positionJson;

    public event Action? Connected;
    public event Action? Disconnected;

    // The linked account was deleted.
    public event Action? Unlinked;

    public event Action<UpdateInfo?>? UpdateReceived;

    public bool IsConnected => _socket?.State == WebSocketState.Open;

    public LiveConnection(Func<string?> token, Func<string> language)
    {
        _token = token;
        _language = language;
    }

    public void Start()
    {
        // Calling Start twice does nothing; only one loop ever runs.
        if (_loop is not null)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        // The token is taken now: a StopAsync before the pool thread runs must not leave the loop
        // reading a cleared or newer _cts.
        var token = _cts.Token;
        _loop = Task.Run(() => RunAsync(token));
    }

    // On app close: say goodbye to the server, then stop.
    public async Task StopAsync()
    {
        // Fields are taken and cleared first, so a second StopAsync call returns straight away.
        var cts = _cts;
        var socket = _socket;
        var loop = _loop;
        _cts = null;
        _loop = null;
        if (cts is null)
        {
            return;
        }

        if (socket is not null && socket.State == WebSocketState.Open)
        {
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", timeout.Token);
            }
            catch
            {
                // Closing the app must not wait on a dead connection.
            }
        }

        // Cancel only after the close frame has gone out, or the receive loop could abort the
        // socket before goodbye is sent.
        cts.Cancel();
        try
        {
            if (loop is not null)
            {
                // Waits at most 3 seconds; a loop that has not finished by then is left to end on
                // its own.
                await loop.WaitAsync(TimeSpan.FromSeconds(3));
            }
        }
        catch
        {
            // the loop has been told to stop; it will end on its own
        }

        cts.Dispose();
    }

    // Remembered so the connection that opens next greets the site with it.
    public void SetMap(string mapId, string mapName)
    {
        var json = JsonSerializer.Serialize(new { type = "map", map = mapId, name = mapName });
        lock (_stateGate)
        {
            _mapJson = json;
            // A position from the previous map is dropped so it is never replayed on the new one.
            _positionJson = null;
        }

        _ = SendAsync(json);
    }

    public Task<bool> SendPositionAsync(float x, float y, float z, float yaw)
    {
        var json = JsonSerializer.Serialize(new { type = "position", x, y, z, yaw });
        lock (_stateGate)
        {
            _positionJson = json;
        }

        return SendAsync(json);
    }

    private async Task<bool> SendAsync(string json)
    {
        var socket = _socket;
        // Returns false instead of queuing when offline; the state stored before the call is sent
        // after reconnect.
        if (socket?.State != WebSocketState.Open)
        {
            return false;
        }

        // ClientWebSocket allows one send at a time, so the map, position and replay sends are
        // serialized here.
        await _sendLock.WaitAsync();
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, timeout.Token);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            var token = _token();
            // No token means signed out: the loop ends without retrying.
            if (string.IsNullOrEmpty(token))
            {
                return;
            }

            var outcome = await ConnectOnceAsync(token, ct);

            if (outcome == Outcome.Unlinked)
            {
                Unlinked?.Invoke();
                return;
            }

            if (ct.IsCancellationRequested)
            {
                return;
            }

            // Example: three failed connects wait 1, 2 and 5 s; after a session that opened, the
            // next wait is 1 s again. From the sixth try on, every wait is 60 s.
            attempt = outcome == Outcome.WasOpen ? 0 : attempt;
            var delay = ReconnectDelays[Math.Min(attempt, ReconnectDelays.Length - 1)];
            attempt++;

            try
            {
                await Task.Delay(delay, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    // Connects, holds the line, and reports where the retry should start from.
    private async Task<Outcome> ConnectOnceAsync(string token, CancellationToken ct)
    {
        string? ticket;
        // The client is disposed before the socket opens; only the ticket is kept.
        using (var client = new CompanionClient(AppSettings.ApiUrl))
        {
            LiveTicketResult result;
            try
            {
                result = await client.GetLiveTicketAsync(token, _language(), ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation only means the app is closing.
                return Outcome.Failed;
            }

            if (result.Status == LiveTicketStatus.Unauthorized)
            {
                // The account is gone.
                return Outcome.Unlinked;
            }

            ticket = result.Ticket;
        }

        // Any non-Unauthorized failure yields no ticket and counts as a failed attempt.
        if (ticket is null)
        {
            return Outcome.Failed;
        }

        using var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("User-Agent", "TorlaVel/" + AppVersion.Current);

        try
        {
            // Linked so that closing the app also cancels a connect still in progress.
            using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            connectTimeout.CancelAfter(TimeSpan.FromSeconds(15));
            await socket.ConnectAsync(new Uri($"{AppSettings.LiveSocketUrl}?ticket={Uri.EscapeDataString(ticket)}"), connectTimeout.Token);
        }
        catch
        {
            return Outcome.Failed;
        }

        // Published before the replay so that the sends below see an open socket.
        _socket = socket;
        Connected?.Invoke();

        string? map;
        string? position;
        lock (_stateGate)
        {
            map = _mapJson;
            position = _positionJson;
        }

        // Map goes before position so the site knows which map the position belongs to.
        if (map is not null)
        {
            await SendAsync(map);
        }

        if (position is not null)
        {
            await SendAsync(position);
        }

        var unlinked = false;
        try
        {
            unlinked = await ReceiveLoopAsync(socket, ct);
        }
        finally
        {
            _socket = null;
            // Unlinked replaces Disconnected; listeners get one event or the other, not both.
            if (!unlinked)
            {
                Disconnected?.Invoke();
            }
        }

        return unlinked ? Outcome.Unlinked : Outcome.WasOpen;
    }

    private async Task<bool> ReceiveLoopAsync(ClientWebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[16384];
        while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
        {
            // A new timer for each message: any message received resets the 75 s silence limit.
            using var silence = CancellationTokenSource.CreateLinkedTokenSource(ct);
            silence.CancelAfter(SilenceTimeout);

            var length = 0;
            WebSocketReceiveResult result;
            try
            {
                do
                {
                    // Fills the buffer across fragments; stops when the message ends or the
                    // 16384-byte buffer is full.
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), silence.Token);
                    length += result.Count;
                } while (!result.EndOfMessage && length < buffer.Length);
            }
            catch
            {
                socket.Abort();
                return false;
            }

            if (result.MessageType == WebSocketMessageType.Close)
            {
                // Only close code 4001 counts as unlinked; any other close leads to a reconnect.
                return socket.CloseStatus == (WebSocketCloseStatus)CloseUnlinked;
            }

            // A message that will not fit in the buffer is not something the server sends; a
            // partial frame must never be read as if it were whole.
            if (!result.EndOfMessage)
            {
                socket.Abort();
                return false;
            }

            if (Handle(Encoding.UTF8.GetString(buffer, 0, length)))
            {
                socket.Abort();
                return true;
            }
        }

        return false;
    }

    // Returns true when the site says this companion is unlinked.
    private bool Handle(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            switch (root.TryGetProperty("type", out var type) ? type.GetString() : null)
            {
                case "unlinked":
                    return true;
                case "update":
                    // An update field missing from the message is passed on as null.
                    UpdateReceived?.Invoke(root.TryGetProperty("update", out var update) ? ApiClient.ParseUpdate(update) : null);
                    break;
            }
        }
        catch
        {
            // A malformed line must not stop the connection; the next one may be well-formed.
        }

        return false;
    }

    public void Dispose()
    {
        _cts?.Cancel();
        _socket?.Abort();
        _sendLock.Dispose();
    }
}
