// Working replacement for the Lib.GAB library (the GABP server library), written for this
// project: event channels, and events numbered per server and handed to the server to send.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Lib.GAB.Events;

public interface IEventManager
{
    void RegisterChannel(string channel, string description);
    Task EmitEventAsync(string channel, object payload);
}

internal sealed class EventManager : IEventManager
{
    private readonly object _lock = new object();
    private readonly Dictionary<string, string> _channels = new Dictionary<string, string>();
    private readonly Func<string, JObject, Task> _send;
    private long _seq;

    /// <param name="send">Sends an event envelope to every connection subscribed to the channel.</param>
    public EventManager(Func<string, JObject, Task> send) => _send = send;

    public void RegisterChannel(string channel, string description)
    {
        if (string.IsNullOrEmpty(channel)) throw new ArgumentException("Channel name is empty", nameof(channel));
        lock (_lock) _channels[channel] = description ?? "";
    }

    public Task EmitEventAsync(string channel, object payload)
    {
        if (string.IsNullOrEmpty(channel)) throw new ArgumentException("Channel name is empty", nameof(channel));
        var message = new JObject
        {
            ["v"] = "gabp/1",
            ["type"] = "event",
            ["channel"] = channel,
            ["seq"] = Interlocked.Increment(ref _seq),
            ["payload"] = payload == null ? JValue.CreateNull() : JToken.FromObject(payload, Json.Serializer),
        };
        return _send(channel, message);
    }

    internal JArray Channels()
    {
        lock (_lock)
            return new JArray(_channels.Select(c => new JObject { ["name"] = c.Key, ["description"] = c.Value }));
    }
}
