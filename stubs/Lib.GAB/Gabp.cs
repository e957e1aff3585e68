// Working replacement for the Lib.GAB library (the GABP server library), written for this
// project: the entry point that builds a GABP server from the launcher's settings.
using Lib.GAB.Server;
using Newtonsoft.Json;

namespace Lib.GAB;

public static class Gabp
{
    /// <summary>A server for the given game that will listen on 127.0.0.1:<paramref name="port"/>
    /// (0 picks a free port) and admits connections that say hello with <paramref name="token"/>.</summary>
    public static GabpServer CreateServerWithExternalConfig(string gameName, string version, int port, string token, string gameId)
        => new GabpServer(gameName, version, port, token, gameId);
}

internal static class Json
{
    // Tool results may hold objects that point back at themselves; such loops are left out.
    public static readonly JsonSerializer Serializer = JsonSerializer.Create(
        new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
}
