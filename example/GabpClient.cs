// A small GABP client (TCP 127.0.0.1, "Content-Length: N\r\n\r\n" framed UTF-8 JSON), used by
// the start and by the tests to talk to the bridge as GABS would.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Example;

public sealed class GabpClient : IDisposable
{
    private readonly TcpClient _tcp;
    private readonly NetworkStream _stream;
    private readonly TimeSpan _timeout;
    private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JObject>> _pending = new();
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _nextId;

    private GabpClient(TcpClient tcp, TimeSpan timeout)
    {
        _tcp = tcp;
        _stream = tcp.GetStream();
        _timeout = timeout;
        _ = Task.Run(ReadLoopAsync);
    }

    /// <summary>Raised on the reading thread with each event envelope (channel, seq, payload).</summary>
    public event Action<JObject> EventReceived;

    /// <summary>Completes when the connection is closed (by either side).</summary>
    public Task Closed => _closed.Task;

    /// <summary>Connects to 127.0.0.1:<paramref name="port"/>; with a token, also says hello
    /// and throws if the server refuses. Requests wait at most <paramref name="timeout"/>.</summary>
    public static async Task<GabpClient> ConnectAsync(int port, string token = null, TimeSpan? timeout = null)
    {
        var tcp = new TcpClient { NoDelay = true };
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        var client = new GabpClient(tcp, timeout ?? Timeout.InfiniteTimeSpan);
        if (token == null) return client;
        var answer = await client.RequestAsync("session/hello", new JObject { ["token"] = token });
        if (answer["error"] is JObject error)
        {
            client.Dispose();
            throw new InvalidOperationException("GABP hello refused: " + error["message"]);
        }
        return client;
    }

    /// <summary>Sends a request and returns the whole response envelope (result or error).</summary>
    public async Task<JObject> RequestAsync(string method, JObject parameters = null)
    {
        var id = Interlocked.Increment(ref _nextId).ToString();
        var answer = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = answer;
        try
        {
            // Checked after adding, so a close racing with this request still fails it.
            if (_closed.Task.IsCompleted) throw new IOException("GABP connection is closed");
            var message = new JObject
            {
                ["v"] = "gabp/1", ["id"] = id, ["type"] = "request", ["method"] = method,
                ["params"] = parameters ?? new JObject(),
            };
            var body = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            var head = Encoding.ASCII.GetBytes($"Content-Length: {body.Length}\r\n\r\n");
            await _writeLock.WaitAsync();
            try
            {
                await _stream.WriteAsync(head);
                await _stream.WriteAsync(body);
            }
            finally { _writeLock.Release(); }
            return await answer.Task.WaitAsync(_timeout);
        }
        finally { _pending.TryRemove(id, out _); }
    }

    /// <summary>Calls a tool and returns its result; an error response throws.</summary>
    public async Task<JToken> CallToolAsync(string name, JObject args = null)
    {
        var answer = await RequestAsync("tools/call", new JObject { ["name"] = name, ["arguments"] = args ?? new JObject() });
        if (answer["error"] is JObject error) throw new InvalidOperationException($"{name}: {error["message"]}");
        return answer["result"];
    }

    public void Dispose() => _tcp.Dispose();

    private async Task ReadLoopAsync()
    {
        try
        {
            var input = new BufferedStream(_stream);
            while (true)
            {
                var length = await ReadHeaderAsync(input);
                if (length < 0) break;
                var body = new byte[length];
                await input.ReadExactlyAsync(body);
                var message = JObject.Parse(Encoding.UTF8.GetString(body));
                if ((string)message["type"] == "event")
                {
                    try { EventReceived?.Invoke(message); }
                    catch (Exception) { } // a failing handler must not stop the reading
                }
                else if (message["id"]?.ToString() is string id && _pending.TryGetValue(id, out var waiting))
                {
                    waiting.TrySetResult(message);
                }
            }
        }
        catch (Exception) { } // closed or broken: handled below
        finally
        {
            _closed.TrySetResult();
            foreach (var waiting in _pending.Values)
                waiting.TrySetException(new IOException("GABP connection closed"));
            _tcp.Dispose();
        }
    }

    // Returns the Content-Length of the next message, or -1 when the server has closed.
    private static async Task<int> ReadHeaderAsync(Stream input)
    {
        var one = new byte[1];
        var line = new StringBuilder();
        int length = -1;
        while (await input.ReadAsync(one) == 1)
        {
            if (one[0] != (byte)'\n') { line.Append((char)one[0]); continue; }
            var text = line.ToString().Trim();
            line.Clear();
            if (text.Length == 0) return length;
            if (text.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                length = int.Parse(text.Substring("Content-Length:".Length).Trim());
        }
        return -1;
    }
}
