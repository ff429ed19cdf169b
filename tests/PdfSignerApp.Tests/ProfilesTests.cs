/*
 * Checks how AppSettings adds, deletes and persists signature profiles, with settings redirected
 * to a temporary folder so the round trip writes the settings.json path returned by
 * IsolateSettings.
 */
using System.IO;
using Xunit;

namespace PdfSignerApp.Tests;

public class ProfilesTests
{
    private readonly string _settingsFile = TestSupport.IsolateSettings();

    [Fact]
    public void AddProfile_CopiesActiveProfileAndMakesItActive()
    {
        // The new profile starts as a copy of the active one, so width 150 carries over, while
        // changing Reason afterwards affects only the new active profile.
        var settings = new AppSettings { Profiles = { new SignatureProfile { Reason = "Schváleno", SignWidth = 150 } } };

        settings.AddProfile("Faktury");
        settings.Reason = "Faktura";

        Assert.Equal("Faktury", settings.ActiveProfileName);
        Assert.Equal(150, settings.SignWidth);
        Assert.Equal("Schváleno", settings.Profiles[0].Reason);
    }

    [Fact]
    public void DeleteActiveProfile_KeepsTheLastOne()
    {
        var settings = new AppSettings { Profiles = { new SignatureProfile() } };
        settings.AddProfile("Druhý");

        // Deleting twice from two profiles must leave one, and the test expects the survivor to be
        // named Výchozí and active.
        settings.DeleteActiveProfile();
        settings.DeleteActiveProfile();

        Assert.Equal("Výchozí", Assert.Single(settings.Profiles).Name);
        Assert.Equal("Výchozí", settings.ActiveProfileName);
    }

    [Fact]
    public void Save_LoadsBackWithProfiles()
    {
        var settings = new AppSettings { Profiles = { new SignatureProfile() }, PfxPath = "/tmp/cert.pfx" };
        settings.AddProfile("Razítko vpravo");
        settings.ImageLayout = "Vpravo";
        settings.AddTimestamp = true;

        // PfxPath, the profile list, the active profile name, ImageLayout and AddTimestamp must
        // all come back after Save and Load.
        settings.Save();
        var loaded = AppSettings.Load();

        Assert.True(File.Exists(_settingsFile));
        Assert.Equal("/tmp/cert.pfx", loaded.PfxPath);
        Assert.Equal(2, loaded.Profiles.Count);
        Assert.Equal("Razítko vpravo", loaded.ActiveProfileName);
        Assert.Equal("Vpravo", loaded.ImageLayout);
        Assert.True(loaded.AddTimestamp);
    }
}
