// Stand-in for the KsaBridge mod: mods register named handlers, and a driver calls them with a JSON request.
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace KsaBridge;

public static class Bridge
{
    private static readonly Dictionary<string, Func<JsonObject, JsonObject>> Handlers = new(StringComparer.Ordinal);

    public static void Register(string name, Func<JsonObject, JsonObject> handler, string help) => Handlers[name] = handler;

    // Answers {"error": message} when no such name is registered or the handler throws.
    public static JsonObject Call(string name, JsonObject request)
    {
        if (!Handlers.TryGetValue(name, out var handler)) return new() { ["error"] = "nothing registered as '" + name + "'" };
        try { return handler(request); }
        catch (Exception e) { return new() { ["error"] = (e.InnerException ?? e).Message }; }
    }
}
