/*
 * Parses template file names of the form {kind}_{regime}_{language}_{variant}_v{n}.docx, keeps a
 * JSON manifest of seeded templates in the templates folder, and checks a template's placeholder
 * tokens against a catalog and per-kind requirements. RecordSeededAsync reads the manifest through
 * LoadAsync, uses TryParse to take each file's version, and rewrites the whole file. Validate
 * collects issues in three passes: unknown tokens, then required tokens, then optional tokens. A
 * result counts as usable only when no issue is blocking, and in that case the non-blocking hints
 * are dropped, because Ok carries an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace PersonalRechnung.Printing;

/// <summary>Ergebnis der Template-Prüfung an einem einzelnen Platzhalter bzw. Feld.</summary>
public sealed record TemplateIssue(
    string TokenOrField,   // z. B. "KundeName" oder ein Datenfeld
    bool IsBlocking,       // Pflicht = true (blockiert Finalisieren), optional = false (nur Hinweis)
    string Message);       // deutsche Beschreibung für die GUI

/// <summary>Template-Prüf-Ergebnis: usable wenn keine Pflicht-Issue vorhanden ist.</summary>
public sealed record TemplateValidationResult(
    bool IsUsable,
    IReadOnlyList<TemplateIssue> Issues)
{
    public static TemplateValidationResult Ok() => new(true, Array.Empty<TemplateIssue>());
    public static TemplateValidationResult Fail(IReadOnlyList<TemplateIssue> issues) => new(false, issues);
}

/// <summary>Parst einen Vorlagen-Dateinamen in seine Bestandteile.</summary>
public sealed record TemplateFileName(
    DocumentKind Kind,
    string RegimeToken,   // All | KU | MwSt
    string Language,      // DE | EN | FR | IT
    string Variante,      // Standard | Kurz | Detailliert | Formal
    int Version,
    string FileName)
{
    /// <summary>
    /// Parst Datei-Konvention: {Typ}_{RegimeToken}_{Sprache}_{Variante}_v{n}.docx
    /// Ungültige Namen → <c>false</c> / <c>null</c>.
    /// </summary>
    public static bool TryParse(string fileName, out TemplateFileName? parsed)
    {
        // Every false return below leaves parsed as null.
        parsed = null;
        var stem = System.IO.Path.GetFileNameWithoutExtension(fileName);
        // RemoveEmptyEntries merges doubled underscores, so "Rechnung__KU" yields the same parts
        // as "Rechnung_KU".
        var parts = stem.Split('_', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 4) return false;

        // Regime-Token finden (All | KU | MwSt)
        int tokenIdx = -1;
        // The kind part may itself contain underscores ("Mahnung_Stufe1"), so the first regime
        // token marks where the kind ends.
        for (var i = 0; i < parts.Length; i++)
        {
            if (parts[i] is "KU" or "MwSt" or "All") { tokenIdx = i; break; }
        }
        // Language, variant and a version part must follow the token. "Rechnung_KU_DE_Standard_v2"
        // has 5 parts and tokenIdx 1, and 1+3=4 is less than 5, so it passes. When tokenIdx is 0
        // the kind part is empty, and MapKind then returns null.
        if (tokenIdx < 0 || tokenIdx + 3 >= parts.Length) return false;

        // Trace: "Mahnung_Stufe2_MwSt_DE_Formal_v3" gives tokenIdx 2 and the kind string
        // "Mahnung_Stufe2", which maps to Mahnung2.
        var kind = MapKind(string.Join("_", parts[..tokenIdx]));
        if (kind is null) return false;

        var regimeToken = parts[tokenIdx];
        var language    = parts[tokenIdx + 1];
        var variante    = parts[tokenIdx + 2];
        // The version always comes from the last part, so any extra parts between the variant and
        // the version are ignored.
        var versionPart = parts[^1];
        // "V3" is accepted as well as "v3". A bare "v" or "vX" fails because the remainder is not
        // an integer.
        if (!versionPart.StartsWith("v", StringComparison.OrdinalIgnoreCase) ||
            !int.TryParse(versionPart.AsSpan(1), out var version)) return false;

        // FileName stores the argument exactly as passed, including any directory or extension.
        parsed = new TemplateFileName(kind.Value, regimeToken, language, variante, version, fileName);
        return true;
    }

    /// <summary>Typ-Token → DocumentKind.</summary>
    public static DocumentKind? MapKind(string kindPart) => kindPart switch
    {
        "Angebot"           => DocumentKind.Angebot,
        "Auftrag"           => DocumentKind.Auftrag,
        "Rechnung"          => DocumentKind.Rechnung,
        "StornoRechnung"    => DocumentKind.StornoRechnung,
        "Gutschrift"        => DocumentKind.Gutschrift,
        "Zahlungserinnerung"=> DocumentKind.Zahlungserinnerung,
        "Mahnung_Stufe1"    => DocumentKind.Mahnung1,
        "Mahnung_Stufe2"    => DocumentKind.Mahnung2,
        "Mahnung_Stufe3"    => DocumentKind.Mahnung3,
        "Bestellung"        => DocumentKind.Bestellung,
        "Lieferschein"      => DocumentKind.Lieferschein,
        "Quittung"          => DocumentKind.Quittung,
        _ => kindPart.StartsWith("Mahnung", StringComparison.Ordinal) ? DocumentKind.Mahnung1
           : kindPart.StartsWith("Brief", StringComparison.Ordinal) ? DocumentKind.Brief
           : null
    };

    /// <summary>Typ → Unterordner im Vorlagen-Pfad.</summary>
    public static string OrdnerFür(DocumentKind kind) => kind switch
    {
        DocumentKind.Angebot            => "Angebot",
        DocumentKind.Auftrag            => "Auftrag",
        DocumentKind.Rechnung           => "Rechnung",
        DocumentKind.StornoRechnung     => "StornoRechnung",
        DocumentKind.Gutschrift         => "Gutschrift",
        DocumentKind.Zahlungserinnerung => "Mahnung",
        DocumentKind.Mahnung1 or DocumentKind.Mahnung2 or DocumentKind.Mahnung3 => "Mahnung",
        DocumentKind.Brief              => "Briefe",
        DocumentKind.Bestellung         => "Bestellung",
        DocumentKind.Lieferschein       => "Lieferschein",
        DocumentKind.Quittung           => "Quittung",
        _                               => "Sonstiges"
    };

    /// <summary>Regime-Passung: KU → nur Kleinunternehmer, MwSt → Regelbesteuerung|ReverseCharge, All → alle.</summary>
    public static bool RegimeMatches(string regimeToken, TaxRegime regime) => regimeToken switch
    {
        "All"  => true,
        "KU"   => regime == TaxRegime.Kleinunternehmer,
        "MwSt" => regime is TaxRegime.Regelbesteuerung or TaxRegime.ReverseCharge,
        _      => false
    };

    /// <summary>Token-Wert → zugehöriges Steuer-Regime (All → keines).</summary>
    public static TaxRegime? ScopeOf(string regimeToken) => regimeToken switch
    {
        "KU"   => TaxRegime.Kleinunternehmer,
        "MwSt" => TaxRegime.Regelbesteuerung,
        _      => null
    };
}

/// <summary>
/// Manifest der installierten Vorlagen (<c>template-manifest.json</c> im Vorlagen-Ordner).
/// </summary>
public static class TemplateManifest
{
    private const string FileName = "template-manifest.json";
    private const int SchemaVersion = 1;

    public sealed class Document
    {
        /// <summary>
        /// New documents get the current schema version, while deserialized ones keep the value
        /// stored in the file.
        /// </summary>
        [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = TemplateManifest.SchemaVersion;
        [JsonPropertyName("seeded")] public List<Entry> Seeded { get; set; } = new();
    }

    public sealed class Entry
    {
        [JsonPropertyName("fileName")] public string FileName { get; set; } = "";
        [JsonPropertyName("version")] public int Version { get; set; }
        [JsonPropertyName("installedUtc")] public DateTime InstalledUtc { get; set; }
    }

    public static string PathIn(string templatesFolder) => System.IO.Path.Combine(templatesFolder, FileName);

    /// <summary>Trägt die jetzt gelieferten Vorlagen ein.</summary>
    public static async Task RecordSeededAsync(string templatesFolder, IEnumerable<string> fileNames, CancellationToken ct = default)
    {
        // A missing or unreadable manifest comes back as an empty Document, so the write below
        // replaces corrupt content instead of merging with it.
        var doc = await LoadAsync(templatesFolder, ct).ConfigureAwait(false);
        foreach (var name in fileNames)
        {
            // Names that don't follow the convention are skipped silently and never recorded.
            if (!TemplateFileName.TryParse(name, out var parsed) || parsed is null) continue;
            // Entries are removed case-insensitively before adding, so each file name appears at
            // most once. Re-seeding updates the version and the timestamp. If the input repeats a
            // name, the last occurrence wins.
            doc.Seeded.RemoveAll(e => string.Equals(e.FileName, name, StringComparison.OrdinalIgnoreCase));
            doc.Seeded.Add(new Entry { FileName = name, Version = parsed.Version, InstalledUtc = DateTime.UtcNow });
        }
        var json = JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true });
        // The entire manifest is overwritten. Write failures are not caught here, unlike the read
        // in LoadAsync.
        await System.IO.File.WriteAllTextAsync(PathIn(templatesFolder), json, ct).ConfigureAwait(false);
    }

    public static async Task<Document> LoadAsync(string templatesFolder, CancellationToken ct = default)
    {
        // Any exception while reading or parsing, cancellation included, ends in a new empty
        // Document instead of propagating.
        try
        {
            var path = PathIn(templatesFolder);
            if (System.IO.File.Exists(path))
            {
                var json = await System.IO.File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
                // Default serializer options are used, and the JsonPropertyName attributes do the
                // camel-case mapping. A JSON literal null deserializes to null and falls through
                // to the fresh document.
                var doc = JsonSerializer.Deserialize<Document>(json);
                if (doc is not null) return doc;
            }
        }
        catch (Exception) { /* korrupt → frisch anlegen */ }
        return new Document();
    }
}

/// <summary>
/// Prüft ein Vorlagen-Template gegen den DocType-Anforderungskatalog.
/// </summary>
public sealed class TemplateValidator : ITemplateValidator
{
    private readonly IPlaceholderCatalog _catalog;
    private readonly IDocTypeRequirements _requirements;

    public TemplateValidator(IPlaceholderCatalog catalog, IDocTypeRequirements requirements)
    {
        _catalog = catalog;
        _requirements = requirements;
    }

    public TemplateValidationResult Validate(
        DocumentKind kind,
        TaxRegime regime,
        IReadOnlyCollection<string> tokensInTemplate,
        Func<string, bool> hasData)
    {
        var issues = new List<TemplateIssue>();

        // Holds every non-blank token once, whether or not the catalog knows it. Deduplication
        // ignores case, so "kundename" and "KundeName" produce at most one issue.
        var knownAndPresent = tokensInTemplate
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // 1) Unbekannte Platzhalter im Template → blockierend.
        foreach (var token in knownAndPresent)
        {
            // Whether a token is known depends on the document kind, so the same token can pass
            // for one kind and block for another.
            if (!_catalog.IsKnown(kind, token))
                issues.Add(new TemplateIssue(token, IsBlocking: true,
                    Message: $"Unbekannter Platzhalter «{token}» – es gibt kein Feld, das diesen Wert liefern kann."));
        }

        // 2) Pflicht-Felder: Template-Platzhalter vorhanden? Sind Daten da?
        foreach (var token in _requirements.RequiredTokens(kind, regime))
        {
            // The presence check ignores case, like the deduplication above.
            if (!knownAndPresent.Contains(token, StringComparer.OrdinalIgnoreCase))
            {
                issues.Add(new TemplateIssue(token, IsBlocking: true,
                    Message: $"Pflicht-Platzhalter «{token}» fehlt im Template (Dokument kann so nicht freigegeben werden)."));
                // A missing required token gets exactly one issue, and its data is not checked.
                continue;
            }
            // hasData is consulted only for required tokens that appear in the template.
            if (!hasData(token))
            {
                issues.Add(new TemplateIssue(token, IsBlocking: true,
                    Message: $"Pflichtfeld «{token}» hat keine Daten – Dokument bleibt Entwurf."));
            }
        }

        // 3) Optionale (regime-abhängige) Platzhalter → nur Hinweis, wenn das Template den Platzhalter nicht nennt.
        foreach (var token in _requirements.OptionalTokens(kind, regime))
        {
            // Optional tokens only raise a hint when absent. Their data is never checked.
            if (!knownAndPresent.Contains(token, StringComparer.OrdinalIgnoreCase))
                issues.Add(new TemplateIssue(token, IsBlocking: false,
                    Message: $"Optionaler Platzhalter «{token}» fehlt – nur ein Hinweis, kein Fehler."));
        }

        // Trace: issues [optional hint] give Ok with an empty list, while [unknown token, optional
        // hint] give Fail with both issues.
        return issues.All(i => !i.IsBlocking)
            ? TemplateValidationResult.Ok()
            : TemplateValidationResult.Fail(issues);
    }
}
