/*
 * Writes the language and port through RelaySettingsFile into a temp folder, reads them back, and
 * always deletes the folder afterwards.
 */
using RelayServer.Service;
using Xunit;

namespace RelayServer.Tests;

public class SettingsTests
{
    /// <summary>The language is kept once in relay-settings.json and read back normalised; a bad port falls back.</summary>
    [Fact]
    public void LanguageIsSavedOnceAndBadPortFallsBack()
    {
        var dir = Directory.CreateTempSubdirectory("settings-").FullName;
        try
        {
            RelaySettingsFile.Update(dir, settings => settings["language"] = "pl-PL");
            // Save keeps a language that is already stored, so this "en" is ignored and the
            // earlier "pl-PL" reads back as "pl".
            RelaySettingsFile.Save(dir, 9000, "en");
            Assert.Equal("pl", RelaySettingsFile.ReadLanguage(dir));
            Assert.Equal(9000, RelaySettingsFile.ReadPort(dir));

            var fresh = Path.Combine(dir, "fresh");
            // 70000 exceeds 65535, so ReadPort gives DefaultPort, and "EN-us" reads back as "en".
            RelaySettingsFile.Save(fresh, 70000, "EN-us");
            Assert.Equal("en", RelaySettingsFile.ReadLanguage(fresh));
            Assert.Equal(RelaySettingsFile.DefaultPort, RelaySettingsFile.ReadPort(fresh));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
