/*
 * Checks the shared wire format and the localisation. Frames written to a memory stream are read
 * back in order, and bad frames throw. Texts switch with L.Use and keep plural and placeholder
 * rules. Every text key found in the sources must exist in English and Polish, and peer IDs are
 * grouped and normalised. L.Use is process-wide, so the class joins the non-parallel Language
 * collection and restores English afterwards.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Shared;
using Xunit;

namespace RelayServer.Tests;

/// <summary>L.Use changes the process-wide language, so these tests run alone.</summary>
[CollectionDefinition("Language", DisableParallelization = true)]
public class LanguageCollection;

[Collection("Language")]
public class SharedTests
{
    [Fact]
    public async Task MessagesRoundTripThroughFramesAndBadFramesFail()
    {
        var stream = new MemoryStream();
        await Frame.WriteJsonAsync(stream, new HelloMessage(ClientRole.RegisterDevice, "1.0", Id: "12345678"));
        await Frame.WriteAsync(stream, FrameType.Snapshot, [1, 2, 3]);
        Assert.Contains("\"role\":\"register-device\"", Encoding.UTF8.GetString(stream.ToArray()));
        stream.Position = 0;
        var (type, payload) = await Frame.ReadAsync(stream);
        // PeekKind reports the message kind from the raw payload, before any typed
        // deserialisation.
        Assert.Equal((FrameType.Json, "hello"), (type, Frame.PeekKind(payload)));
        var hello = Json.Deserialize<HelloMessage>(payload);
        Assert.Equal((ClientRole.RegisterDevice, "12345678"), (hello.Role, hello.Id));
        var (snapshot, bytes) = await Frame.ReadAsync(stream);
        Assert.Equal((FrameType.Snapshot, "010203"), (snapshot, Convert.ToHexString(bytes)));
        // Both frames have been consumed, so a third read reaches the end of the stream and throws
        // instead of returning nothing.
        await Assert.ThrowsAsync<EndOfStreamException>(() => Frame.ReadAsync(stream));

        var denied = Json.Serialize(new HelloDeniedMessage("no"));
        Assert.Equal("hello-denied", Frame.PeekKind(denied));
        Assert.Throws<JsonException>(() => Json.Deserialize<HelloMessage>("null"u8.ToArray()));
        // Not a control frame, where one is expected.
        await Assert.ThrowsAsync<InvalidDataException>(() => Frame.ReadJsonAsync<HelloMessage>(new MemoryStream([(byte)FrameType.Screen, 0, 0, 0, 0])));
        // A length past the limit, and a frame cut short.
        await Assert.ThrowsAsync<InvalidDataException>(() => Frame.ReadAsync(new MemoryStream([1, 0x7f, 0xff, 0xff, 0xff])));
        // A header is one type byte and a four-byte big-endian length: 0,0,0,9 announces 9 payload
        // bytes, but only 2 follow.
        await Assert.ThrowsAsync<EndOfStreamException>(() => Frame.ReadAsync(new MemoryStream([1, 0, 0, 0, 9, 1, 2])));
    }

    [Fact]
    public void TextsFollowTheChosenLanguage()
    {
        var culture = CultureInfo.CurrentCulture;
        try
        {
            L.Use("en");
            var english = RelayTexts.NotConnected("12345678");
            Assert.Equal(L.T(RelayTexts.NotConnectedKey, ("id", "1234 5678")), english.Text);
            Assert.Contains("1234 5678", english.Text);
            Assert.DoesNotContain("{", english.Text);

            L.Use("pl-PL");
            // Under the Polish culture 1.5 would format as "1,5", so the "1.5" checked below shows
            // that arguments are formatted culture-invariantly.
            CultureInfo.CurrentCulture = new CultureInfo("pl-PL");
            // Of keeps the English text already rendered as Reason and sets Display to the legacy
            // form of the same message.
            var failed = FailedMessage.Of(english);
            Assert.Equal(english.Text, failed.Reason);
            Assert.Equal(RelayTexts.LegacyNotConnected("12345678"), failed.Display);
            Assert.Equal("1.5", LocalizedText.Of("reason.hostTimeout", ("seconds", 1.5)).Args["seconds"]);
            // Unknown keys fall back: Show returns the supplied fallback, ShowOptional with nulls
            // gives null, and L.T returns the key itself.
            Assert.Equal("fallback", LocalizedText.Show("no.such.key", new Dictionary<string, string?>(), "fallback"));
            Assert.Null(LocalizedText.ShowOptional(null, null, null));
            Assert.Equal("no.such.key", L.T("no.such.key"));
            // In Polish, 1 takes the singular, 3 and 22 take the 2–4 form, and 5, 12 and 25 take
            // the many form, so 12 does not use the 2–4 form.
            Assert.Equal(
                ["1 certyfikat", "3 certyfikaty", "5 certyfikatów", "12 certyfikatów", "22 certyfikaty", "25 certyfikatów"],
                new[] { 1, 3, 5, 12, 22, 25 }.Select(n => L.Plural("relay.group.certCount", n)));
            Assert.Equal("2 aktywne sesje", L.Plural("relay.ui.activeSessions", 2));

            // Normalize ignores case and region, so "pl-PL" becomes "pl" and "en-GB" becomes "en".
            // Anything unsupported or not a code, such as "polish", gives null.
            Assert.All(new[] { "pl", "PL", "pl-PL" }, code => Assert.Equal("pl", L.Normalize(code)));
            Assert.Equal("en", L.Normalize("en-GB"));
            Assert.All(new[] { null, "", "de", "polish" }, code => Assert.Null(L.Normalize(code)));
            // An empty or null stored choice follows the system culture and falls back to "en" for
            // "de-DE". An explicit choice overrides the system culture.
            Assert.Equal(("pl", "en", "en"), (LanguageChoice.Resolve("", "pl-PL"), LanguageChoice.Resolve(null, "de-DE"), LanguageChoice.Resolve("en", "pl")));
            Assert.Equal("", LanguageChoice.Options[0].Code);
        }
        finally
        {
            L.Use("en");
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void EveryKeyInTheCodeHasEnglishAndPolishText()
    {
        // The caller path points at this file in tests, so two directory steps up reach the folder
        // that holds Shared, RelayServer and RelayServer.Service.
        var root = Path.GetDirectoryName(Path.GetDirectoryName(SourceFile()))!;
        // Collects quoted literals that start with a known key prefix, skipping generated files
        // under obj and literals that end in ".bin".
        var keys = new[] { "Shared", "RelayServer", "RelayServer.Service" }
            .SelectMany(dir => Directory.EnumerateFiles(Path.Combine(root, dir), "*.cs", SearchOption.AllDirectories))
            .Where(file => !file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
            .SelectMany(file => Regex.Matches(File.ReadAllText(file),
                "\"((?:relay|svc|reason|tls|store|common|settings|display|peer)\\.[A-Za-z.]+)(?<!\\.bin)\"").Select(m => m.Groups[1].Value))
            .ToHashSet();
        // Guards against a pattern that matches nothing, which would let the per-key check pass
        // with no keys to check.
        Assert.True(keys.Count > 200);
        var texts = new[] { "en", "pl" }.Select(code =>
        {
            using var stream = typeof(L).Assembly.GetManifestResourceStream($"Shared.Texts.{code}.json")!;
            return JsonDocument.Parse(stream).RootElement;
        }).ToArray();
        // Placeholder names are made distinct and sorted, so order and repeats don't matter: "{id}
        // of {id}" gives "{id}".
        string Placeholders(JsonElement text) => string.Join(",", Regex.Matches(text.ToString(), @"\{\w+\}").Select(m => m.Value).Distinct().Order());
        Assert.All(keys, key =>
        {
            Assert.True(texts[0].TryGetProperty(key, out var english), "en: " + key);
            Assert.True(texts[1].TryGetProperty(key, out var polish), "pl: " + key);
            Assert.Equal(Placeholders(english), Placeholders(polish));
        });
    }

    private static string SourceFile([CallerFilePath] string path = "") => path;

    [Fact]
    public void PeerIdsAreGroupedForDisplayAndTypedFormsNormalized()
    {
        // Only exactly eight digits are split 4+4. Other lengths and non-digits come back
        // unchanged, and null gives "".
        Assert.Equal("1234 5678", Format.PeerId("12345678"));
        Assert.All(new[] { "1234567", "abcdefgh", "123456789" }, id => Assert.Equal(id, Format.PeerId(id)));
        Assert.Equal("", Format.PeerId(null));
        Assert.All(new[] { "1234 5678", "1234-5678", " 12 34-56 78 " }, typed => Assert.Equal("12345678", Format.NormalizePeerId(typed)));
    }
}
