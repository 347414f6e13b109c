/*
 * Keeps one WebSocket connection to a Socket.IO server and runs its receive loop on a thread-pool
 * task. Decoded events reach a polling caller through a concurrent queue that TryDequeue drains.
 * Connect builds the ws or wss endpoint and starts RunAsync, whose loop joins fragmented frames.
 * HandleMessage answers the Engine.IO open and ping packets itself, and HandleSocketIOPacket turns
 * namespace ack, event, disconnect and error packets into state changes, LastError text or queue
 * entries. The names "__connected__", "__error__" and "__disconnected__" share that queue with
 * server events, and SendRawAsync sends one message at a time behind a one-slot semaphore.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

/// <summary>
/// Socket.IO v4 の最小クライアント。
///   wss://host/socket.io/?EIO=4&transport=websocket
///   40 … 名前空間接続 / 42["イベント名", データ] … イベント受信 / 2 → 3 … ping-pong
/// </summary>
public class SocketIOClient : IDisposable
{
    public enum ConnState { Disconnected, Connecting, Connected }
    public ConnState State { get { return _state; } }
    public string LastError { get; private set; } = "";

    private volatile ConnState _state = ConnState.Disconnected;
    private ClientWebSocket _ws;
    private CancellationTokenSource _cts;
    private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Filled by the receive task and drained by TryDequeue; each entry is an event name with its
    /// first argument, or null.
    /// </summary>
    private readonly ConcurrentQueue<Tuple<string, JToken>> _events =
        new ConcurrentQueue<Tuple<string, JToken>>();

    /// <summary>メインスレッドから受信イベントを1件取り出す（例: "message"）。</summary>
    public bool TryDequeue(out string ev, out JToken data)
    {
        Tuple<string, JToken> item;
        if (_events.TryDequeue(out item))
        {
            ev = item.Item1;
            data = item.Item2;
            return true;
        }
        ev = null; data = null;
        return false;
    }

    public void Connect(string httpUrl)
    {
        // Repeat calls are ignored until the state returns to Disconnected, which happens only in
        // RunAsync's finally (a "41" packet ends the receive loop) or in Dispose.
        if (_state != ConnState.Disconnected) return;
        _state = ConnState.Connecting;
        LastError = "";
        // 前回の接続のソケットを解放する
        _ws?.Dispose();
        _cts = new CancellationTokenSource();
        string wsUrl = httpUrl.Trim().TrimEnd('/')
            .Replace("https://", "wss://").Replace("http://", "ws://")
            + "/socket.io/?EIO=4&transport=websocket";
        // The token is taken before the task starts, so the loop keeps the source it was started
        // with even after a later Connect replaces _cts.
        var token = _cts.Token;
        // The task is not awaited; its outcome reaches the caller only through LastError and the
        // "__disconnected__" entry.
        Task.Run(() => RunAsync(wsUrl, token));
    }

    private async Task RunAsync(string wsUrl, CancellationToken ct)
    {
        try
        {
            _ws = new ClientWebSocket();
            await _ws.ConnectAsync(new Uri(wsUrl), ct);
            // One read holds at most 64 KiB. Longer messages arrive in several reads; their bytes
            // are joined in msg until EndOfMessage and decoded once, so no character is split.
            byte[] buffer = new byte[64 * 1024];
            var msg = new System.IO.MemoryStream();
            while (!ct.IsCancellationRequested && _ws.State == WebSocketState.Open)
            {
                msg.SetLength(0);
                WebSocketReceiveResult res;
                do
                {
                    res = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                    // A Close frame is turned into an exception so the catch records the reason
                    // and the finally reports the disconnect.
                    if (res.MessageType == WebSocketMessageType.Close)
                        throw new Exception("サーバーが接続を閉じました");
                    msg.Write(buffer, 0, res.Count);
                } while (!res.EndOfMessage);
                // GetBuffer returns the stream's whole internal array, which may be longer than
                // the message, so the decode is bounded by Length.
                HandleMessage(Encoding.UTF8.GetString(msg.GetBuffer(), 0, (int)msg.Length));
            }
        }
        catch (Exception e)
        {
            // Nothing is recorded after cancellation (Dispose or a "41" packet), and an earlier
            // error, such as one from a "44" packet, is not overwritten.
            if (!ct.IsCancellationRequested && string.IsNullOrEmpty(LastError))
                LastError = e.Message;
        }
        finally
        {
            // Every exit, by error, close or cancellation, returns the state to Disconnected so
            // Connect works again, and queues one "__disconnected__" entry for the caller.
            _state = ConnState.Disconnected;
            _events.Enqueue(new Tuple<string, JToken>("__disconnected__", null));
        }
    }

    private void HandleMessage(string msg)
    {
        if (string.IsNullOrEmpty(msg)) return;
        char t = msg[0];
        if (t == '0') { SendRawAsync("40"); }       // Engine.IO open → 名前空間接続
        else if (t == '2') { SendRawAsync("3"); }  // ping → pong
        else if (t == '4') { HandleSocketIOPacket(msg); }
        // '1'（close）や '3'（pong）はここでは何もしない
    }

    private void HandleSocketIOPacket(string msg)
    {
        if (msg.Length < 2) return;
        char kind = msg[1];
        if (kind == '0')                          // 名前空間接続 ack
        {
            // Only this ack makes Emit usable; anything emitted earlier is dropped.
            _state = ConnState.Connected;
            _events.Enqueue(new Tuple<string, JToken>("__connected__", null));
        }
        else if (kind == '2')                     // イベント: 42["name", data]
        {
            int i = 2;
            while (i < msg.Length && char.IsDigit(msg[i])) i++;   // 必要なら ack ID を飛ばす
            // Example: 4213["msg",5] skips the ack ID 13, stops at the '[' at index 4 and queues
            // "msg" with data 5; any argument after the first is dropped.
            if (i >= msg.Length || msg[i] != '[') return;
            // A body that is not a JSON array, or an empty array, fails here; only LastError is
            // set and the connection stays open.
            try
            {
                var arr = JArray.Parse(msg.Substring(i));
                string ev = arr[0].Value<string>();
                JToken data = arr.Count > 1 ? arr[1] : null;
                _events.Enqueue(new Tuple<string, JToken>(ev, data));
            }
            catch (Exception e) { LastError = "受信データの解析に失敗: " + e.Message; }
        }
        else if (kind == '1') { _cts.Cancel(); }  // 名前空間切断: 受信ループを終える
        else if (kind == '4')                                       // 接続エラー
        {
            // A connection error does not end the receive loop; the caller learns of it through
            // the "__error__" entry and LastError.
            LastError = "接続エラー: " + msg.Substring(2);
            _events.Enqueue(new Tuple<string, JToken>("__error__", null));
        }
    }

    /// <summary>サーバーへイベントを送る（接続中のみ）。</summary>
    public void Emit(string ev, JToken data)
    {
        if (_state != ConnState.Connected) return;
        var arr = new JArray();
        arr.Add(ev);
        if (data != null) arr.Add(data);
        SendRawAsync("42" + arr.ToString(Newtonsoft.Json.Formatting.None));
    }

    private async Task SendRawAsync(string text)
    {
        if (_ws == null || _ws.State != WebSocketState.Open) return;
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        // ClientWebSocket allows one pending send at a time, so pongs, namespace replies and Emit
        // calls from different threads wait here in turn.
        await _sendLock.WaitAsync();
        try
        {
            await _ws.SendAsync(new ArraySegment<byte>(bytes),
                WebSocketMessageType.Text, true, _cts.Token);
        }
        catch (Exception e) { LastError = e.Message; }
        finally { _sendLock.Release(); }
    }

    public void Dispose()
    {
        try
        {
            if (_ws != null && _ws.State == WebSocketState.Open)
            {
                // Socket.IO に名前空間切断を通知してから閉じる
                byte[] bye = Encoding.UTF8.GetBytes("41");
                // Each step waits at most 400 ms so disposal cannot hang on a stalled socket; any
                // failure is swallowed.
                _ws.SendAsync(new ArraySegment<byte>(bye), WebSocketMessageType.Text,
                    true, CancellationToken.None).Wait(400);
                _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).Wait(400);
            }
        }
        catch { }
        // Cancelling ends a pending ReceiveAsync, and because the token is cancelled the loop
        // records no error.
        try { _cts?.Cancel(); } catch { }
        try { _ws?.Dispose(); } catch { }
        _state = ConnState.Disconnected;
    }
}
