/*
 * Works out the edition the app runs as and keeps the user's own choice in features.json in the
 * data folder. Edition is recomputed on each read: a valid license document decides first, then
 * the trial lookup, then the stored choice. SetEdition changes the stored choice only while no
 * valid license exists, and it writes the file and raises Changed. Each new instance replaces the
 * static Current.
 */
using PersonalRechnung.Core.Licensing;
using System.Text.Json;

namespace PersonalRechnung.Services.Features;

public sealed class AppFeatureStateService : IAppFeatureStateService
{
    public static AppFeatureStateService? Current { get; private set; }

    private const string ConfigFileName = "features.json";

    private readonly IFeatureGate? _featureGate;
    private readonly TrialEntitlementService? _trial;
    private readonly string _configPath;
    private AppEdition _edition;

    public AppFeatureStateService(IFeatureGate? featureGate = null, TrialEntitlementService? trial = null)
    {
        Current = this;
        _featureGate = featureGate;
        _trial = trial;
        _configPath = Path.Combine(AppStoragePaths.GetDataFolder(), ConfigFileName);
        _edition = LoadPersistedEdition();
    }

    public AppEdition Edition
    {
        get
        {
            // Gültige Lizenz gewinnt immer; unbekannte Editions-Strings ergeben Pro.
            var status = _featureGate?.CurrentStatus;
            if (status is { IsValid: true, Document: not null })
                return AppEditionParser.Parse(status.Document.Edition);

            // Ohne Lizenz: Edition aus dem Testlauf, sonst die gespeicherte Wahl.
            return _trial?.ResolveTrial() ?? _edition;
        }
    }

    public bool CanChangeEdition
    {
        get
        {
            var status = _featureGate?.CurrentStatus;
            return !(status is { IsValid: true });
        }
    }

    public bool IsModuleVisible(AppModule module)
        => !module.IsProOnly() || Edition == AppEdition.Pro;

    public void SetEdition(AppEdition edition)
    {
        // Bei gültiger Lizenz ist die Edition gesperrt.
        if (!CanChangeEdition)
            return;

        // This compares with the stored choice, not the effective Edition. During a trial it can
        // store a new choice that Edition does not return while the trial applies.
        if (_edition == edition)
            return;

        _edition = edition;
        Persist(_edition);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raises Changed without touching any state. Use it for changes that Edition picks up on its
    /// own, such as a new license status.
    /// </summary>
    public void NotifyStateChanged()
    {
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? Changed;

    private AppEdition LoadPersistedEdition()
    {
        try
        {
            if (File.Exists(_configPath))
            {
                var raw = File.ReadAllText(_configPath);
                var file = JsonSerializer.Deserialize<FeaturesFile>(raw);
                if (file?.Edition is not null)
                    return AppEditionParser.Parse(file.Edition);
            }
        }
        catch
        {
            // Ignore invalid persisted states and fall back to default Pro.
        }

        // A missing, unreadable or malformed file, or one without an Edition value, falls back to
        // Pro.
        return AppEdition.Pro;
    }

    private void Persist(AppEdition edition)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_configPath)!);

            var payload = new FeaturesFile
            {
                Edition = edition.ToString()
            };

            var options = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(payload, options);
            // Write failures are swallowed. The new edition stays in memory, but the next start
            // loads whatever the file still holds.
            File.WriteAllText(_configPath, json);
        }
        catch
        {
            // Non-critical persistence failure must not impact runtime behavior.
        }
    }

    private sealed class FeaturesFile
    {
        public string? Edition { get; set; }
    }
}
