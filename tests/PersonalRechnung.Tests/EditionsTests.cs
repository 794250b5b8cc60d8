/*
 * Tests of edition, trial and license handling on a fresh data folder with a settable clock. Start
 * builds what a program launch builds: the license service loads its status synchronously, the
 * trial service reads its store through the shared clock, and both feed AppFeatureStateService.
 * Moving the clock within one start or between starts drives the trial from Pro to Frei. Own-data
 * storage is checked separately with a save and reload.
 */
using System.Text;
using System.Text.Json;
using PersonalRechnung.Core.Licensing;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Services;
using PersonalRechnung.Services.Features;
using PersonalRechnung.Services.Licensing;

namespace PersonalRechnung.Tests;

/// <summary>Edition, Testphase und Lizenz, verbunden wie in App.ConfigureServices, auf einem frischen Datenordner.</summary>
[Collection("Datenordner")]
public sealed class EditionsTests : IDisposable
{
    /// <summary>
    /// A TimeProvider whose UTC time is a settable property; one instance is shared by every Start
    /// call, so tests can move time forward or back.
    /// </summary>
    private sealed class Uhr(DateTimeOffset jetzt) : TimeProvider
    {
        public DateTimeOffset Jetzt { get; set; } = jetzt;
        public override DateTimeOffset GetUtcNow() => Jetzt;
    }

    private readonly string _ordner = Path.Combine(Path.GetTempPath(), "pr-editions-" + Guid.NewGuid().ToString("N"));
    private readonly string? _vorher = Environment.GetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar);
    private readonly Uhr _uhr = new(DateTimeOffset.UtcNow);

    public EditionsTests() => Environment.SetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar, _ordner);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar, _vorher);
        if (Directory.Exists(_ordner)) Directory.Delete(_ordner, recursive: true);
    }

    /// <summary>Ein Programmstart: dieselben Klassen wie App.ConfigureServices, Lizenzstatus geladen.</summary>
    private (LicenseService Lizenz, AppFeatureStateService Features) Start()
    {
        var lizenz = new LicenseService(new FileLicenseStore(), new RsaLicenseValidator());
        // Blocks on the async load so the stored license status is known before the feature state
        // is built.
        lizenz.GetStatusAsync().GetAwaiter().GetResult();
        var trial = new TrialEntitlementService(new FileTrialStore(), _uhr);
        return (lizenz, new AppFeatureStateService(new FeatureGate(lizenz), trial));
    }

    [Fact]
    public void FrischerOrdner_StartetTestphase_ProMitAllenModulen()
    {
        var (_, features) = Start();

        Assert.Equal(AppEdition.Pro, features.Edition);
        Assert.All(Enum.GetValues<AppModule>(), m => Assert.True(features.IsModuleVisible(m)));
        // The first start writes trial.json into the data folder.
        Assert.True(File.Exists(Path.Combine(_ordner, "trial.json")));
        // Throws unless Pro is granted, so this line alone checks the guard.
        AppEditionGuard.RequirePro(features, "Mahnwesen");
    }

    [Fact]
    public void Nach31Tagen_Frei_UndRequireProVerweigert()
    {
        var (_, features) = Start();
        Assert.Equal(AppEdition.Pro, features.Edition);

        // Same instances, only the clock moves: the edition is read against the current time on
        // each access.
        _uhr.Jetzt += TimeSpan.FromDays(31);

        Assert.Equal(AppEdition.Frei, features.Edition);
        Assert.False(features.IsModuleVisible(AppModule.Dunning));
        Assert.Throws<InvalidOperationException>(() => AppEditionGuard.RequirePro(features, "Mahnwesen"));
    }

    [Fact]
    public void ZurueckgestellteUhr_StartetTestphaseNichtNeu()
    {
        var beginn = _uhr.Jetzt;
        Assert.Equal(AppEdition.Pro, Start().Features.Edition);
        _uhr.Jetzt = beginn + TimeSpan.FromDays(31);
        // A second start 31 days later sees the trial as expired.
        Assert.Equal(AppEdition.Frei, Start().Features.Edition);

        // Neuer Start mit zurueckgestellter Uhr: die zuletzt gesehene Zeit gilt weiter.
        _uhr.Jetzt = beginn + TimeSpan.FromDays(1);

        Assert.Equal(AppEdition.Frei, Start().Features.Edition);
    }

    [Fact]
    public async Task LizenzMitFalscherSignatur_WirdAbgewiesen_UndNichtGespeichert()
    {
        var (lizenz, features) = Start();
        var dokument = new LicenseDocument("L-1", new LicensedUser("Test", "U-1", EmailHash: "h"),
            _uhr.Jetzt.AddDays(-2), _uhr.Jetzt.AddDays(-1), _uhr.Jetzt.AddYears(1), "Pro", ["ui.reports"], _uhr.Jetzt, "Test");
        // The envelope holds the serialized document base64-encoded with a 256-byte signature
        // field, which the validator must reject.
        var roh = JsonSerializer.Serialize(new SignedLicenseEnvelope(
            Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(dokument))),
            Convert.ToBase64String(new byte[256])));

        var status = await lizenz.ImportAsync(roh);

        Assert.False(status.IsValid);
        // A rejected import leaves no license.json behind.
        Assert.False(File.Exists(Path.Combine(_ordner, "license.json")));
        Assert.True(features.CanChangeEdition);
    }

    [Fact]
    public async Task EigeneDaten_GespeichertUndWiederGelesen()
    {
        // Saved by one instance and read by a new one, so the values come from disk.
        await new EigeneDatenStorageService().SaveAsync(new EigeneDaten { Name = "Testfirma KG", IstKleinunternehmer = false, UiSprache = "en" });

        var neu = new EigeneDatenStorageService();
        // The UI language can be read without a full load.
        Assert.Equal("en", neu.ReadSavedUiSprache());
        var daten = await neu.LoadAsync();
        Assert.Equal("Testfirma KG", daten.Name);
        Assert.False(daten.IstKleinunternehmer);
    }
}
