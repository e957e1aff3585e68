// Working replacement for the Lib.GAB library (the GABP server library), written for this
// project: a GABP server on TCP 127.0.0.1. Messages are "Content-Length: N\r\n\r\n" plus N bytes
// of UTF-8 JSON; session/hello with the token must come first; then tools/list, tools/call and
// events/subscribe. Requests after hello run concurrently; writes are serialised per connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lib.GAB.Events;
using Lib.GAB.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lib.GAB.Server;

/// <summary>
/// Serves each local TCP client on its own task: StartAsync binds the loopback listener and records
/// the port it actually got, and the accept loop wraps each client in a Connection kept in a list
/// that is shared under a lock. ServeAsync reads one frame at a time, and AnswerAsync turns it into
/// a response carrying the request's id, with any failure as an error object: its own coded errors
/// keep their codes and other exceptions get -32000. CallAsync then dispatches on the method name,
/// and a wrong hello token is found by a fixed-time comparison. Events come in through the
/// EventManager built with SendEventAsync, which writes to every welcomed connection whose names or
/// trailing-'*' prefixes match the channel. A malformed or oversized frame ends its connection, and
/// StopAsync closes the listener and all connections for good, so StartAsync throws after it.
/// </summary>
public sealed class GabpServer : IDisposable
{
    private const int MaxHeader = 8 * 1024;
    private const int MaxBody = 64 * 1024 * 1024;
    private static readonly string[] Methods = { "session/hello", "tools/list", "tools/call", "events/subscribe" };

    private readonly string _gameName, _version, _token, _gameId;
    private readonly EventManager _events;
    private readonly List<Connection> _connections = new List<Connection>();
    private TcpListener _listener;
    private bool _stopped;

    internal GabpServer(string gameName, string version, int port, string token, string gameId)
    {
        _gameName = gameName;
        _version = version;
        _token = token ?? "";
        _gameId = gameId;
        Port = port;
        _events = new EventManager(SendEventAsync);
    }

    public IToolRegistry Tools { get; } = new ToolRegistry();
    public IEventManager Events => _events;
    /// <summary>The port asked for; once started, the port actually bound.</summary>
    public int Port { get; private set; }

    public async Task StartAsync()
    {
        TcpListener listener;
        lock (_connections)
        {
            if (_stopped) throw new ObjectDisposedException(nameof(GabpServer));
            if (_listener != null) throw new InvalidOperationException("The server is already started");
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            _listener = listener;
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        _ = AcceptLoopAsync(listener);
    }

    public Task StopAsync()
    {
        Connection[] open;
        lock (_connections)
        {
            _stopped = true;
            _listener?.Stop();
            open = _connections.ToArray();
            _connections.Clear();
        }
        foreach (var c in open) c.Close();
        return Task.CompletedTask;
    }

    public void Dispose() => StopAsync();

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient tcp;
            try { tcp = await listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; } // the listener was stopped
            var c = new Connection(tcp);
            lock (_connections)
            {
                if (_stopped) { c.Close(); return; }
                _connections.Add(c);
            }
            _ = ServeAsync(c);
        }
    }

    private async Task ServeAsync(Connection c)
    {
        try
        {
            string text;
            while ((text = await ReadMessageAsync(c.Input)) != null)
            {
                JObject msg;
                try { msg = JObject.Parse(text); }
                catch (JsonException) { msg = null; }
                if (c.Welcomed)
                {
                    // A long tool call must not hold up the next request or the events; tools that
                    // block get their own thread instead of starving the thread pool.
                    _ = Task.Factory.StartNew(async () => await c.SendAsync(await AnswerAsync(c, msg)),
                        CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                    continue;
                }
                // Until hello has succeeded, requests are answered in order, and a refusal closes.
                await c.SendAsync(await AnswerAsync(c, msg));
                if (!c.Welcomed) break;
            }
        }
        catch (Exception) { } // a broken frame or a closed socket ends the connection
        finally
        {
            lock (_connections) _connections.Remove(c);
            c.Close();
        }
    }

    private async Task<JObject> AnswerAsync(Connection c, JObject msg)
    {
        var answer = new JObject { ["v"] = "gabp/1", ["id"] = msg?["id"]?.DeepClone(), ["type"] = "response" };
        try
        {
            if (msg == null) throw new GabpException(-32700, "The message is not a JSON object");
            var method = msg["method"]?.Type == JTokenType.String ? (string)msg["method"] : null;
            if ((msg["type"]?.Type == JTokenType.String ? (string)msg["type"] : null) != "request" || method == null)
                throw new GabpException(-32600, "Expected a request: {\"type\":\"request\",\"method\":...}");
            if (!c.Welcomed && method != "session/hello")
                throw new GabpException(-32001, "Not authenticated: send session/hello with the token first");
            answer["result"] = await CallAsync(c, method, msg["params"] as JObject ?? new JObject());
        }
        catch (GabpException e) { answer["error"] = new JObject { ["code"] = e.Code, ["message"] = e.Message }; }
        catch (Exception e) { answer["error"] = new JObject { ["code"] = -32000, ["message"] = e.Message }; }
        return answer;
    }

    private async Task<JToken> CallAsync(Connection c, string method, JObject p)
    {
        switch (method)
        {
            case "session/hello":
                var token = p["token"]?.Type == JTokenType.String ? (string)p["token"] : "";
                if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(_token)))
                    throw new GabpException(-32001, "Invalid token");
                c.Welcomed = true;
                return new JObject
                {
                    ["name"] = _gameName,
                    ["version"] = _version,
                    ["gameId"] = _gameId,
                    ["methods"] = new JArray(Methods),
                    ["channels"] = _events.Channels(),
                };
            case "tools/list":
                return new JObject { ["tools"] = new JArray(Tools.GetTools().Select(Describe)) };
            case "tools/call":
                var name = p["name"]?.Type == JTokenType.String ? (string)p["name"] : null;
                if (string.IsNullOrEmpty(name)) throw new GabpException(-32602, "tools/call needs a tool name");
                if (!Tools.HasTool(name)) throw new GabpException(-32601, $"Unknown tool '{name}'");
                var a = p["arguments"];
                object args = a == null || a.Type == JTokenType.Null ? null
                    : a.Type == JTokenType.String ? (string)a
                    : a as JObject ?? throw new GabpException(-32602, "arguments must be a JSON object");
                var result = await Tools.CallToolAsync(name, args);
                return result == null ? JValue.CreateNull() : JToken.FromObject(result, Json.Serializer);
            case "events/subscribe":
                if (!(p["channels"] is JArray channels) || channels.Any(t => t.Type != JTokenType.String))
                    throw new GabpException(-32602, "events/subscribe needs channels: [\"name\", ...]");
                return new JObject { ["subscribed"] = new JArray(c.Subscribe(channels.Select(t => (string)t))) };
            default:
                throw new GabpException(-32601, $"Unknown method '{method}'");
        }
    }

    private static JObject Describe(ToolInfo t) => new JObject
    {
        ["name"] = t.Name,
        ["description"] = t.Description ?? "",
        ["parameters"] = new JArray((t.Parameters ?? new List<ToolParameterInfo>()).Select(p => new JObject
        {
            ["name"] = p.Name,
            ["type"] = TypeName(p.Type),
            ["required"] = p.Required,
            ["default"] = p.DefaultValue == null ? JValue.CreateNull() : JToken.FromObject(p.DefaultValue, Json.Serializer),
            ["description"] = p.Description ?? "",
        })),
    };

    // The JSON kind of a parameter type: string, boolean, integer, number, array, object or any.
    private static string TypeName(Type type)
    {
        type = type == null ? typeof(object) : Nullable.GetUnderlyingType(type) ?? type;
        if (type == typeof(object) || typeof(JToken).IsAssignableFrom(type)) return "any";
        if (type == typeof(string) || type == typeof(char) || type.IsEnum) return "string";
        if (type == typeof(bool)) return "boolean";
        if (type == typeof(float) || type == typeof(double) || type == typeof(decimal)) return "number";
        if (type.IsPrimitive) return "integer";
        return typeof(System.Collections.IEnumerable).IsAssignableFrom(type) ? "array" : "object";
    }

    private Task SendEventAsync(string channel, JObject message)
    {
        Connection[] targets;
        lock (_connections) targets = _connections.Where(c => c.Welcomed && c.IsSubscribed(channel)).ToArray();
        return Task.WhenAll(targets.Select(c => c.SendAsync(message)));
    }

    /// <summary>Reads one framed message; null when the peer closed between messages.</summary>
    private static async Task<string> ReadMessageAsync(Stream input)
    {
        var one = new byte[1];
        var header = new StringBuilder();
        int length = -1, read = 0;
        while (true)
        {
            if (await input.ReadAsync(one) == 0)
                return read == 0 ? null : throw new EndOfStreamException("Connection closed inside a header");
            if (++read > MaxHeader) throw new InvalidDataException("Header too long");
            if (one[0] != (byte)'\n') { header.Append((char)one[0]); continue; }
            var line = header.ToString().TrimEnd('\r');
            header.Clear();
            if (line.Length == 0) break;
            var colon = line.IndexOf(':');
            if (colon > 0 && line.Substring(0, colon).Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                && (!int.TryParse(line.Substring(colon + 1).Trim(), out length) || length < 0 || length > MaxBody))
                throw new InvalidDataException("Bad Content-Length");
        }
        if (length < 0) throw new InvalidDataException("Missing Content-Length");
        var body = new byte[length];
        await input.ReadExactlyAsync(body);
        return Encoding.UTF8.GetString(body);
    }

    private sealed class GabpException : Exception
    {
        public GabpException(int code, string message) : base(message) => Code = code;
        public int Code { get; }
    }

    private sealed class Connection
    {
        private readonly TcpClient _tcp;
        private readonly NetworkStream _stream;
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
        private readonly HashSet<string> _channels = new HashSet<string>();

        public Connection(TcpClient tcp)
        {
            _tcp = tcp;
            _tcp.NoDelay = true;
            _stream = tcp.GetStream();
            Input = new BufferedStream(_stream);
        }

        public Stream Input { get; }
        public volatile bool Welcomed;

        /// <summary>Writes one message; a failed write closes the connection instead of throwing.</summary>
        public async Task SendAsync(JObject message)
        {
            var body = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            var frame = Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n").Concat(body).ToArray();
            await _writeLock.WaitAsync();
            try { await _stream.WriteAsync(frame); }
            catch (Exception) { Close(); }
            finally { _writeLock.Release(); }
        }

        public string[] Subscribe(IEnumerable<string> channels)
        {
            lock (_channels)
            {
                _channels.UnionWith(channels.Where(ch => ch.Length > 0));
                return _channels.OrderBy(ch => ch, StringComparer.Ordinal).ToArray();
            }
        }

        // Exact names; a trailing '*' subscribes to every channel starting with what precedes it.
        public bool IsSubscribed(string channel)
        {
            lock (_channels)
                return _channels.Contains(channel)
                    || _channels.Any(s => s.EndsWith("*") && channel.StartsWith(s.Substring(0, s.Length - 1), StringComparison.Ordinal));
        }

        public void Close() => _tcp.Dispose();
    }
}
