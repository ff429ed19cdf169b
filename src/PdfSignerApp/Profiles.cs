using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PdfSignerApp;

/// <summary>Jeden "vzhled" podpisu — čím se podpisové razítko liší na stránce.</summary>
public class SignatureProfile
{
    /// <summary>
    /// The profile's key: Active and ProfileExists look it up case-insensitively.
    /// </summary>
    public string Name { get; set; } = "Výchozí";
    public string Reason { get; set; } = "";
    public string Location { get; set; } = "";
    public string Contact { get; set; } = "";
    public bool VisibleSignature { get; set; } = true;
    /// <summary>Vždy se ptát při otevření PDF, na kterou stránku a kam umístit podpis (ignoruje pevnou pozici).</summary>
    public bool AskPositionOnLoad { get; set; } = false;
    public int SignPageNumber { get; set; } = 1;
    public float SignX { get; set; } = 36;
    public float SignY { get; set; } = 36;
    public float SignWidth { get; set; } = 200;
    public float SignHeight { get; set; } = 130;
    public string SignatureImagePath { get; set; } = "";
    /// <summary>Vlevo | Vpravo | Nahore | Dole | JenObrazek</summary>
    public string ImageLayout { get; set; } = "Vlevo";
    /// <summary>Nadpis nad textem — ručně zapsaný text (výchozí "Elektronicky podepsáno").</summary>
    public bool ShowHeading { get; set; } = true;
    public string HeadingText { get; set; } = "Elektronicky podepsáno";
    public bool ShowName { get; set; } = true;
    public string CustomName { get; set; } = "";        // volitelný ručně zadaný název
    public bool ShowOrganization { get; set; } = true;
    public string OrganizationText { get; set; } = "Střední škola Vzorov";
    public bool ShowLocation2 { get; set; } = true;
    public bool ShowDateTime { get; set; } = true;
    public bool ShowAlgorithm { get; set; } = true;
    /// <summary>Přidat časové razítko (RFC 3161) z veřejného TSA — důkaz, že soubor existoval v daném čase (vyžaduje internet při podepsání).</summary>
    public bool AddTimestamp { get; set; } = false;
    public string TsaUrl { get; set; } = "http://timestamp.digicert.com";

    /// <summary>Vytvoří kopii profilu.</summary>
    public SignatureProfile Clone() => (SignatureProfile)MemberwiseClone();
}

/// <summary>Globální nastavení aplikace (certifikát, poslední cesty, profily). Vlastnosti podpisu
/// v kořeni čtou a zapisují hodnoty aktivního profilu.</summary>
public class AppSettings
{
    /// <summary>
    /// Per-user roaming application data, so each Windows user has separate settings.
    /// </summary>
    private static string SettingsDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PodepisovacPDF");
    private static string SettingsPath => Path.Combine(SettingsDir, "settings.json");
    // Starší umístění (kvůli obnově nastavení z dřívějších verzí, které ukládaly vedle .exe).
    private static string LegacySettingsPath => Path.Combine(AppContext.BaseDirectory, "settings.json");

    // --- založený certifikát ---
    public string CertSource { get; set; } = "WindowsStore"; // "WindowsStore" | "Pfx" | "Pkcs11Token"
    public string PfxPath { get; set; } = "";
    public string StoreThumbprint { get; set; } = "";

    // --- token (PKCS#11, eToken / čipová karta) ---
    public string Pkcs11LibraryPath { get; set; } = "";  // cesta k PKCS#11 knihovně tokenu (… .dll)
    public string TokenCertLabel { get; set; } = "";     // popisek certifikátu na tokenu (pomocný identifikátor)
    // --- poslední cesty k souborům ---
    public string LastInputDir { get; set; } = "";
    public string LastOutputDir { get; set; } = "";

    // --- profily podpisu ---
    public List<SignatureProfile> Profiles { get; set; } = new();
    public string ActiveProfileName { get; set; } = "Výchozí";

    // --- aktivní profil (to, co UI používá) ---
    [JsonIgnore]
    public SignatureProfile Active
    {
        get
        {
            // The first profile whose name matches wins, so a duplicate name can never become
            // active.
            var a = Profiles.FirstOrDefault(p => string.Equals(p.Name, ActiveProfileName, StringComparison.OrdinalIgnoreCase));
            // The getter has side effects: it may add a default profile and rewrite
            // ActiveProfileName, so reading Active can change what Save writes.
            if (a == null)
            {
                if (Profiles.Count == 0) Profiles.Add(new SignatureProfile());
                a = Profiles[0];
                ActiveProfileName = a.Name;
            }
            return a;
        }
    }

    /// <summary>
    /// These forward to the active profile and are excluded from JSON, so each value is stored only
    /// once, inside Profiles.
    /// </summary>
    [JsonIgnore] public string Reason { get => Active.Reason; set => Active.Reason = value; }
    [JsonIgnore] public string Location { get => Active.Location; set => Active.Location = value; }
    [JsonIgnore] public string Contact { get => Active.Contact; set => Active.Contact = value; }
    [JsonIgnore] public bool VisibleSignature { get => Active.VisibleSignature; set => Active.VisibleSignature = value; }
    [JsonIgnore] public bool AskPositionOnLoad { get => Active.AskPositionOnLoad; set => Active.AskPositionOnLoad = value; }
    [JsonIgnore] public int SignPageNumber { get => Active.SignPageNumber; set => Active.SignPageNumber = value; }
    [JsonIgnore] public float SignX { get => Active.SignX; set => Active.SignX = value; }
    [JsonIgnore] public float SignY { get => Active.SignY; set => Active.SignY = value; }
    [JsonIgnore] public float SignWidth { get => Active.SignWidth; set => Active.SignWidth = value; }
    [JsonIgnore] public float SignHeight { get => Active.SignHeight; set => Active.SignHeight = value; }
    [JsonIgnore] public string SignatureImagePath { get => Active.SignatureImagePath; set => Active.SignatureImagePath = value; }
    [JsonIgnore] public string ImageLayout { get => Active.ImageLayout; set => Active.ImageLayout = value; }
    [JsonIgnore] public bool ShowHeading { get => Active.ShowHeading; set => Active.ShowHeading = value; }
    [JsonIgnore] public string HeadingText { get => Active.HeadingText; set => Active.HeadingText = value; }
    [JsonIgnore] public bool ShowName { get => Active.ShowName; set => Active.ShowName = value; }
    [JsonIgnore] public string CustomName { get => Active.CustomName; set => Active.CustomName = value; }
    [JsonIgnore] public bool ShowOrganization { get => Active.ShowOrganization; set => Active.ShowOrganization = value; }
    [JsonIgnore] public string OrganizationText { get => Active.OrganizationText; set => Active.OrganizationText = value; }
    [JsonIgnore] public bool ShowLocation2 { get => Active.ShowLocation2; set => Active.ShowLocation2 = value; }
    [JsonIgnore] public bool ShowDateTime { get => Active.ShowDateTime; set => Active.ShowDateTime = value; }
    [JsonIgnore] public bool ShowAlgorithm { get => Active.ShowAlgorithm; set => Active.ShowAlgorithm = value; }
    [JsonIgnore] public bool AddTimestamp { get => Active.AddTimestamp; set => Active.AddTimestamp = value; }
    [JsonIgnore] public string TsaUrl { get => Active.TsaUrl; set => Active.TsaUrl = value; }

    public static AppSettings Load()
    {
        try
        {
            // Jednorázová migrace ze starého umístění (vedle .exe).
            if (!File.Exists(SettingsPath) && File.Exists(LegacySettingsPath))
            {
                try
                {
                    Directory.CreateDirectory(SettingsDir);
                    File.Copy(LegacySettingsPath, SettingsPath, overwrite: false);
                }
                catch { /* není kritické — načteme ze starého umístění níže */ }
            }

            // Prefers the new location. The legacy file is read only if the copy above failed.
            string? path = File.Exists(SettingsPath) ? SettingsPath : (File.Exists(LegacySettingsPath) ? LegacySettingsPath : null);
            if (path != null)
            {
                var json = File.ReadAllText(path);
                // Malformed JSON throws and ends in the defaults below; a JSON null gives null and
                // also falls through to the defaults.
                var s = JsonSerializer.Deserialize<AppSettings>(json);
                if (s != null)
                {
                    // Ensures at least one profile, so Active always has something to fall back
                    // to.
                    if (s.Profiles.Count == 0) s.Profiles.Add(new SignatureProfile());
                    return s;
                }
            }
        }
        catch { /* nastavení nesmí shodit aplikaci */ }
        // The collection initializer adds to the list the property already creates.
        return new AppSettings { Profiles = { new SignatureProfile() } };
    }

    /// <summary>
    /// Always writes the new location, never the legacy one, and replaces the whole file. Failures
    /// are swallowed, so the changes are lost silently.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(SettingsDir);
            var opts = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(this, opts);
            File.WriteAllText(SettingsPath, json);
        }
        catch { /* nastavení jde ztratit, aplikace nesmí shodit */ }
    }

    /// <summary>Přidá nový profil (kopii aktuálního) a stane se jím aktivním.</summary>
    public SignatureProfile AddProfile(string name)
    {
        // The new profile starts as a copy of the current one. Name uniqueness is not checked
        // here; ProfileExists exists for that.
        var p = Active.Clone();
        p.Name = name;
        Profiles.Add(p);
        ActiveProfileName = name;
        return p;
    }

    public void DeleteActiveProfile()
    {
        // The last profile is never deleted, so Profiles never becomes empty.
        if (Profiles.Count <= 1) return;
        var a = Active;
        Profiles.Remove(a);
        // After deletion the first remaining profile becomes active.
        ActiveProfileName = Profiles[0].Name;
    }

    public bool ProfileExists(string name) =>
        Profiles.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
}
