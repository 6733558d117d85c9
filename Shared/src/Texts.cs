using System.Globalization;
using System.Text.Json;

namespace Shared;

/// <summary>
/// The texts of the current language, read from the Texts/*.json files embedded in Shared.
/// A missing key falls back to English, then to the key itself.
/// </summary>
public static class L
{
    internal const string English = "en";
    private static readonly Dictionary<string, Dictionary<string, string>> Tables =
        new[] { English, "pl" }.ToDictionary(code => code, Load);
    private static volatile string _current = English;

    /// <summary>The text for the key with its {name} placeholders filled, values formatted invariantly.</summary>
    public static string T(string key, params (string Name, object? Value)[] args) =>
        Fill(Find(_current, key) ?? Find(English, key) ?? key, args.Select(a => KeyValuePair.Create(a.Name, a.Value)));

    /// <summary>The plural form of the key for count ({count} in the text).</summary>
    public static string Plural(string key, long count) =>
        Fill(Find(_current, key + "." + Form(_current, count)) ?? Find(English, key + "." + Form(English, count)) ?? key,
            [KeyValuePair.Create("count", count)]);

    /// <summary>Switches the current language; an unsupported code gives English.</summary>
    public static void Use(string? code) => _current = Normalize(code) ?? English;

    /// <summary>"pl", "PL", "pl-PL" give "pl"; "en", "en-US" give "en"; anything else gives null.</summary>
    public static string? Normalize(string? code)
    {
        var language = code?.Split('-', '_')[0].ToLowerInvariant();
        return language is not null && Tables.ContainsKey(language) ? language : null;
    }

    internal static string? Find(string language, string? key) =>
        key is not null && Tables[language].TryGetValue(key, out var text) ? text : null;

    internal static string? Find(string? key) => Find(_current, key) ?? Find(English, key);

    internal static string Fill<TValue>(string text, IEnumerable<KeyValuePair<string, TValue>>? args)
    {
        foreach (var (name, value) in args ?? [])
            text = text.Replace("{" + name + "}", Convert.ToString(value, CultureInfo.InvariantCulture));
        return text;
    }

    /// <summary>English: one/other; Polish: one/few/many.</summary>
    private static string Form(string language, long n) =>
        n == 1 ? "one"
        : language != "pl" ? "other"
        : n % 10 is >= 2 and <= 4 && n % 100 is < 12 or > 14 ? "few" : "many";

    /// <summary>Flat keys; an object value holds a key's plural forms as key.form.</summary>
    private static Dictionary<string, string> Load(string code)
    {
        using var stream = typeof(L).Assembly.GetManifestResourceStream($"Shared.Texts.{code}.json")!;
        using var doc = JsonDocument.Parse(stream);
        var table = new Dictionary<string, string>();
        foreach (var entry in doc.RootElement.EnumerateObject())
        {
            if (entry.Value.ValueKind == JsonValueKind.Object)
                foreach (var form in entry.Value.EnumerateObject()) table[entry.Name + "." + form.Name] = form.Value.GetString()!;
            else table[entry.Name] = entry.Value.GetString()!;
        }
        return table;
    }
}

/// <summary>The language list of the settings and the language chosen at start.</summary>
public static class LanguageChoice
{
    /// <summary>The system's UI language (a culture name such as "pl-PL").</summary>
    public static string System => CultureInfo.CurrentUICulture.Name;

    /// <summary>The saved choice, else the system language if supported, else English.</summary>
    public static string Resolve(string? saved, string? system) => L.Normalize(saved) ?? L.Normalize(system) ?? L.English;

    /// <summary>The window's language list; Code "" follows the system.</summary>
    public static IReadOnlyList<(string Code, string Name)> Options =>
        [("", L.T("settings.language.system")), (L.English, "English"), ("pl", "Polski")];
}

/// <summary>A text key with its arguments, sent so that each side shows it in its own language.</summary>
public sealed record LocalizedText(string Key, Dictionary<string, string> Args)
{
    /// <summary>The English text, kept as the fallback for older clients.</summary>
    public string Text => L.Fill(L.Find(L.English, Key) ?? Key, Args);

    public static LocalizedText Of(string key, params (string Name, object? Value)[] args) =>
        new(key, args.ToDictionary(a => a.Name, a => Convert.ToString(a.Value, CultureInfo.InvariantCulture) ?? ""));

    /// <summary>The key's text in the current language, else the fallback.</summary>
    public static string Show<TValue>(string? key, Dictionary<string, TValue>? args, string? fallback) =>
        L.Find(key) is { } text ? L.Fill(text, args) : fallback ?? key ?? "";

    /// <summary>Null when there is neither an error text nor a key.</summary>
    public static string? ShowOptional(string? error, string? key, Dictionary<string, string>? args) =>
        error is null && key is null ? null : Show(key, args, error);
}
