/*
 * Runs a loopback-only HTTP endpoint that a browser extension long-polls, so the app can send
 * commands to a page and await their results. Handle parses each request by hand: /hello hands out
 * a per-instance token, /poll registers or refreshes a client and returns at most one queued
 * command, and /result completes a pending command. Command queues an item and waits up to 5
 * seconds for it to complete. TryPrepare finds the browser document under a screen point through
 * UI Automation and matches it to a recently polled client by URL. Prepare then sends "prepare"
 * and builds a BrowserCaptureSession, while the clients and pending maps are shared across request
 * tasks under the gate lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;

namespace ScrollShot
{
    // 拡張機能が接続する127.0.0.1だけの窓口。HTTPは拡張からのhello・poll・結果送信にだけ使う
    internal sealed class BrowserBridge : IDisposable
    {
        private const int Port = 32189;
        private static BrowserBridge shared;
        /// <summary>
        /// Created on first access; the constructor binds the port, so only this single instance
        /// per process tries to listen.
        /// </summary>
        public static BrowserBridge Shared { get { return shared ?? (shared = new BrowserBridge()); } }
        private readonly TcpListener listener;
        /// <summary>
        /// Returned by /hello and required in every POST body; it is new for each instance, so the
        /// extension must call /hello again after the app restarts.
        /// </summary>
        private readonly string token = Guid.NewGuid().ToString("N");
        private readonly object gate = new object();
        private readonly Dictionary<string, Client> clients = new Dictionary<string, Client>();
        /// <summary>
        /// Command id to item; a command is delivered by /poll or accepted by /result only while it
        /// is still in this map.
        /// </summary>
        private readonly Dictionary<string, CommandItem> pending = new Dictionary<string, CommandItem>();
        private bool closed;
        /// <summary>
        /// False when binding the port failed, for example because another process holds it, or
        /// after Dispose.
        /// </summary>
        internal bool Available { get { return !closed; } }
        internal string LastStatus = "";
        private BrowserBridge()
        {
            // A taken port raises SocketException, which marks the bridge closed instead of
            // throwing; TryPrepare reports that through LastStatus.
            try { listener = new TcpListener(IPAddress.Loopback, Port); listener.Start(); Task.Run(Accept); }
            catch (SocketException) { closed = true; }
        }
        private async Task Accept()
        {
            // Accept errors are ignored while open; Dispose stops the listener, the pending accept
            // throws, and the loop exits because closed is set.
            while (!closed) try { var socket = await listener.AcceptTcpClientAsync(); Dispatch(socket); } catch { if (closed) break; }
        }
        /// <summary>
        /// Each connection gets its own task, so a poll waiting on its signal does not hold up
        /// accepting others.
        /// </summary>
        private void Dispatch(TcpClient socket) { Task.Run(() => Handle(socket)); }
        private async Task Handle(TcpClient socket)
        {
            try
            {
                // The 4-second timeouts bound the blocking ReadByte calls used for the header.
                socket.ReceiveTimeout = 4000; socket.SendTimeout = 4000; var stream = socket.GetStream();
                var bytes = new List<byte>(); int stage = 0;
                while (bytes.Count < 8192 && stage < 4)
                {
                    int value = stream.ReadByte(); if (value < 0) break; bytes.Add((byte)value);
                    // stage tracks progress through CR LF CR LF: stages 0 and 2 expect 13, stages
                    // 1 and 3 expect 10, and any other byte resets to 0; "...\r\n\r\n" moves
                    // through 1, 2, 3 to 4.
                    stage = (stage == 0 || stage == 2) ? (value == 13 ? stage + 1 : 0) : (value == 10 ? stage + 1 : 0);
                }
                // A connection that closes or sends 8192 header bytes without a blank line is
                // dropped with no reply.
                if (stage != 4) return;
                var text = Encoding.ASCII.GetString(bytes.ToArray());
                var lines = text.Split(new[] { "\r\n" }, StringSplitOptions.None);
                var first = lines[0].Split(' ');
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 1; i < lines.Length; i++)
                {
                    int pos = lines[i].IndexOf(':');
                    // Lines without a colon, such as the empty ones left by the terminator, are
                    // skipped; a repeated header name keeps the last value.
                    if (pos > 0) headers[lines[i].Substring(0, pos)] = lines[i].Substring(pos + 1).Trim();
                }
                // WebページのScriptからの通信はCSRFになるため受けない
                string clientKind;
                // The custom header must be exactly "v1"; a request without Origin passes, but any
                // Origin present must be a chrome-extension one.
                if (first.Length < 2 || !headers.TryGetValue("X-ScrollShot-Client", out clientKind)
                    || clientKind != "v1" || (headers.TryGetValue("Origin", out var origin) && !origin.StartsWith("chrome-extension://", StringComparison.Ordinal)))
                { await Reply(stream, 403, new { error = "Forbidden" }); return; }
                // /hello is the only route that needs no token.
                if (first[0] == "GET" && first[1] == "/hello") { await Reply(stream, 200, new { token = token, version = 1 }); return; }
                int length = 0; string lengthText;
                // Any other route must be a POST with a body of 2 to 65536 bytes.
                if (first[0] != "POST" || !headers.TryGetValue("Content-Length", out lengthText) || !int.TryParse(lengthText, out length) || length < 2 || length > 65536)
                { await Reply(stream, 400, new { error = "Invalid request" }); return; }
                var body = new byte[length]; int offset = 0;
                // Reads until the declared length is filled; a peer closing early gets no reply.
                while (offset < length) { int read = await stream.ReadAsync(body, offset, length - offset); if (read == 0) return; offset += read; }
                var serializer = new JavaScriptSerializer();
                var request = serializer.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body));
                // Malformed JSON or a missing key throws, and the outer catch just closes the
                // connection.
                if (!request.ContainsKey("token") || Convert.ToString(request["token"]) != token) { await Reply(stream, 403, new { error = "Invalid token" }); return; }
                if (first[1] == "/poll")
                {
                    var id = Convert.ToString(request["client"]); var url = Convert.ToString(request["url"]);
                    // Oversized ids or URLs are dropped with no reply.
                    if (id.Length > 100 || url.Length > 8192) return;
                    Client item;
                    lock (gate)
                    {
                        // The first poll registers the client; Seen is refreshed on every poll,
                        // and TryPrepare treats clients seen within 4 seconds as live.
                        if (!clients.TryGetValue(id, out item)) { item = new Client(); item.Id = id; clients[id] = item; }
                        item.Url = url; item.Seen = DateTime.UtcNow;
                    }
                    // Holds the poll up to 500 ms for a command, so the extension gets an empty
                    // reply and polls again when nothing arrives.
                    await item.Signal.WaitAsync(500);
                    CommandItem command = null;
                    // Queued items no longer in pending, such as ones Command gave up on, are
                    // discarded; only one command goes out per poll and the rest stay queued.
                    while (item.Queue.TryDequeue(out var next))
                        lock (gate) { if (pending.ContainsKey(next.Id)) { command = next; break; } }
                    await Reply(stream, 200, command == null ? (object)new { command = (object)null } : new { command = new { id = command.Id, action = command.Action, args = command.Args } });
                }
                else if (first[1] == "/result")
                {
                    var id = Convert.ToString(request["id"]);
                    CommandItem command;
                    lock (gate)
                    {
                        pending.TryGetValue(id, out command);
                        // A result counts only if its id is pending and it comes from the client
                        // the command was sent to; otherwise it is ignored, though the reply is
                        // still ok.
                        if (command != null && command.Client == Convert.ToString(request["client"])) pending.Remove(id); else command = null;
                    }
                    if (command != null)
                    {
                        // An "error" key takes precedence over "result" and fails the awaiting
                        // Command.
                        if (request.ContainsKey("error")) command.Completion.TrySetException(new InvalidOperationException("ブラウザー連携：" + Convert.ToString(request["error"])));
                        else command.Completion.TrySetResult((Dictionary<string, object>)request["result"]);
                    }
                    await Reply(stream, 200, new { ok = true });
                }
                else await Reply(stream, 404, new { error = "Not found" });
            }
            catch { } finally { socket.Dispose(); }
        }
        private static async Task Reply(Stream stream, int status, object data)
        {
            var body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(data));
            // Connection: close means each connection carries exactly one request and one
            // response.
            var header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " Result\r\nContent-Type: application/json; charset=utf-8\r\nCache-Control: no-store\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n\r\n");
            await stream.WriteAsync(header, 0, header.Length); await stream.WriteAsync(body, 0, body.Length);
        }
        /// <summary>
        /// Throws at once if the client has never polled, and gives up after 5 seconds without a
        /// result.
        /// </summary>
        public async Task<Dictionary<string, object>> Command(string clientId, string action, object args)
        {
            var item = new CommandItem();
            item.Id = Guid.NewGuid().ToString("N"); item.Client = clientId; item.Action = action; item.Args = args;
            lock (gate)
            {
                if (!clients.TryGetValue(clientId, out var client)) throw new InvalidOperationException("ブラウザー拡張への接続が切れました。");
                // Enqueue and Release happen under the lock, so a poll that wakes always finds the
                // item both queued and pending.
                pending[item.Id] = item; client.Queue.Enqueue(item); client.Signal.Release();
            }
            var done = await Task.WhenAny(item.Completion.Task, Task.Delay(5000)).ConfigureAwait(false);
            // Removing the id on timeout makes a late /result ignored and a still-queued item
            // skipped by /poll.
            if (!ReferenceEquals(done, item.Completion.Task)) { lock (gate) pending.Remove(item.Id); throw new InvalidOperationException("ブラウザー拡張が応答しません。ページを再読み込みしてから撮影してください。"); }
            return await item.Completion.Task.ConfigureAwait(false);
        }
        private sealed class Client
        {
            public string Id; public string Url; public DateTime Seen;
            public readonly ConcurrentQueue<CommandItem> Queue = new ConcurrentQueue<CommandItem>();
            /// <summary>
            /// Starts at zero; each queued command releases it once to wake the client's waiting
            /// poll.
            /// </summary>
            public readonly SemaphoreSlim Signal = new SemaphoreSlim(0);
        }
        private sealed class CommandItem
        {
            public string Id; public string Client; public string Action; public object Args;
            public readonly TaskCompletionSource<Dictionary<string, object>> Completion = new TaskCompletionSource<Dictionary<string, object>>();
        }
        /// <summary>
        /// Returns null with LastStatus set when no page or client can be linked, and throws when
        /// two live clients show the same URL.
        /// </summary>
        public async Task<BrowserCaptureSession> TryPrepare(System.Drawing.Point point, Rectangle area)
        {
            LastStatus = "";
            if (closed) { LastStatus = "ブラウザー連携を開始できません（別のScrollShotが起動中）"; return null; }
            var page = await Task.Run(() => {
                try
                {
                    string url = null; Rect bounds = Rect.Empty;
                    // Walks up to 64 ancestors in the raw view; later matches overwrite earlier
                    // ones, so the outermost Document whose value is an http or https URL wins.
                    var found = AutomationElement.FromPoint(new System.Windows.Point(point.X, point.Y));
                    int limit = 0;
                    while (found != null && limit < 64)
                    {
                        if (found.Current.ControlType == ControlType.Document && found.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern))
                        {
                            var text = ((ValuePattern)pattern).Current.Value;
                            if (text.StartsWith("http://") || text.StartsWith("https://")) { url = text; bounds = found.Current.BoundingRectangle; }
                        }
                        limit++; found = TreeWalker.RawViewWalker.GetParent(found);
                    }
                    return url == null ? null : new PageInfo { Url = url, Bounds = bounds };
                }
                catch { return null; }
            });
            if (page == null || page.Bounds.IsEmpty) return null;
            Client candidate = null;
            // Up to 5 passes 200 ms apart, about 1 second, give a just-started poll time to
            // register a client with the same URL.
            for (int i = 0; i < 5 && candidate == null; i++)
            {
                lock (gate) foreach (var item in clients.Values)
                {
                    var age = DateTime.UtcNow - item.Seen;
                    if (age.TotalSeconds < 4 && item.Url == page.Url)
                    { if (candidate != null) throw new InvalidOperationException("同じページへのブラウザー連携が複数あります。撮影するブラウザーだけを前面に出してください。"); candidate = item; }
                }
                if (candidate == null) await Task.Delay(200);
            }
            if (candidate == null) { LastStatus = "ブラウザー自動補正：未接続（「ブラウザー連携」で設定）"; return null; }
            // Converts screen values into fractions of the document bounds; with Left 100 and
            // Width 1000, point X 600 gives x = 0.5, and an area 1500 high over bounds 750 high
            // gives height = 2.
            return await Prepare(candidate.Id,
                (point.X - page.Bounds.Left) / page.Bounds.Width,
                (point.Y - page.Bounds.Top) / page.Bounds.Height,
                area.Height / page.Bounds.Height,
                page.Bounds.Height,
                area.Width / page.Bounds.Width);
        }
        internal async Task<BrowserCaptureSession> Prepare(string client, double x, double y, double height, double viewportPixels, double width = 1)
        {
            // Waits up to 25 × 200 ms = 5 seconds for the client to appear; if it still has not,
            // Command throws.
            for (int i = 0; i < 25; i++)
            {
                bool ready; lock (gate) ready = clients.ContainsKey(client);
                if (ready) break;
                await Task.Delay(200);
            }
            var id = Guid.NewGuid().ToString("N");
            var result = await Command(client, "prepare", new { id = id, x = x, y = y, height = height, width = width });
            // The reply must carry viewportHeight, sticky, fixed, motion and video; a missing key
            // throws KeyNotFoundException.
            double viewport = Convert.ToDouble(result["viewportHeight"]);
            if (viewport <= 0) throw new InvalidOperationException("ブラウザーの表示サイズを取得できませんでした。");
            string status = "自動補正：追従 " + result["sticky"] + " / 固定 " + result["fixed"] + " / 横の動き " + result["motion"] + " / 動画 " + result["video"];
            // The scale is on-screen document height over the reported viewport height, for
            // example 1500 / 750 = 2.
            return new BrowserCaptureSession(this, client, id, viewportPixels / viewport, status);
        }
        /// <summary>
        /// Setting closed first lets the accept loop exit on the exception Stop causes.
        /// </summary>
        public void Dispose() { closed = true; if (listener != null) listener.Stop(); }
        /// <summary>
        /// URL and screen bounds of the document element found under the point.
        /// </summary>
        private sealed class PageInfo { public string Url; public Rect Bounds; }
    }
}
