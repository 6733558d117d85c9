using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared;

namespace RelayServer.Service;

/// <summary>
/// Small persisted settings shared by the GUI and service. Only explicitly saved
/// values are persisted, so switching profiles by changing the data directory
/// leaves every machine-specific fallback untouched.
/// </summary>
internal static class RelaySettingsFile
{
    public const int DefaultPort = 7443;

    public static string PathFor(string dataDirectory)
        => System.IO.Path.Combine(dataDirectory, "relay-settings.json");

    public static int ReadPort(string dataDirectory)
    {
        // A missing, non-integer or out-of-range port (such as 0 or 70000) falls back to
        // DefaultPort.
        if (Read(dataDirectory)?["port"] is JsonValue node && node.TryGetValue<int>(out var port)
            && port is >= 1 and <= 65535)
            return port;
        return DefaultPort;
    }

    /// <summary>The hostname remote clients should use instead of the relay's own
    /// machine name, for when the server is reached under a different one.
    /// Empty means unset.</summary>
    public static string ReadPublicAddress(string dataDirectory)
        => Read(dataDirectory)?["publicAddress"] is JsonValue node && node.TryGetValue<string>(out var address)
            ? address ?? ""
            : "";

    /// <summary>
    /// Returns null when the key is absent or not a string, so callers can chain fallbacks with ??.
    /// </summary>
    public static string? ReadLanguage(string dataDirectory)
        => Read(dataDirectory)?["language"] is JsonValue node && node.TryGetValue<string>(out var language)
            ? L.Normalize(language)
            : null;

    public static void Save(string dataDirectory, int port, string? languageIfMissing = null)
    {
        Update(dataDirectory, settings =>
        {
            settings["port"] = port;
            // The language is written only when absent, so a saved choice is never overwritten. A
            // value that L.Normalize maps to null leaves the key unset.
            if (settings["language"] is null && L.Normalize(languageIfMissing) is { } language)
                settings["language"] = language;
        });
    }

    /// <summary>
    /// Read-modify-write the shared profile file, preserving any keys the GUI/service
    /// does not own. A damaged file starts from an empty object rather than aborting
    /// the operator's save.
    /// </summary>
    public static void Update(string dataDirectory, Action<JsonObject> change)
    {
        // A missing, unreadable, malformed or non-object file yields null here, so the change
        // starts from an empty object.
        var settings = Read(dataDirectory) ?? new JsonObject();
        change(settings);
        Directory.CreateDirectory(dataDirectory);
        System.IO.File.WriteAllText(PathFor(dataDirectory), settings.ToJsonString());
    }

    private static JsonObject? Read(string dataDirectory)
    {
        try
        {
            var path = PathFor(dataDirectory);
            return System.IO.File.Exists(path) ? JsonNode.Parse(System.IO.File.ReadAllText(path)) as JsonObject : null;
        }
        catch
        {
            // Any read or parse failure counts as no file, so every reader falls back to its
            // default.
            return null;
        }
    }
}
