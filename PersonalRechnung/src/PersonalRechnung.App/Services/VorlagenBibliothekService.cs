/*
 * Keeps a database-backed library of document templates whose files live under the configurable
 * template folder. Queries filter by document kind and validity, and by tax regime, where a null
 * RegimeScope matches every regime. The template chosen for a kind is looked up in the user's
 * stored data, first in VorlagenAuswahl and then in VorlagenStandard, by keys from most to least
 * specific, before falling back to a factory default. Registration copies a file into the folder,
 * checks it with the validator and stores a path relative to the folder. Synchronisation creates
 * missing factory records and fills empty default selections.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.EntityFrameworkCore;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Data;
using PersonalRechnung.Printing;

namespace PersonalRechnung.Services;

/// <summary>
/// Datenbankgestützte Bibliothek der einsetzbaren Vorlagen.
/// </summary>
/// <remarks>
/// <para>
/// Die mitgelieferten Werkseinstellungen werden idempotent als Datensätze angelegt
/// (<see cref="SynchronisiereWerkseinstellungenAsync"/>). Bereits vorhandene Einträge werden
/// nicht neu angelegt; nur ihr Geltungsbereich wird nach dem Dateinamen nachgeführt.
/// </para>
/// <para>
/// Die Datensätze verweisen auf Dateien im Vorlagenordner. Fehlt die Datei einer
/// Werkseinstellung, wird ihr Inhalt über <see cref="EmbeddedTemplateDefaults"/> geladen.
/// </para>
/// </remarks>
public sealed class VorlagenBibliothekService : IVorlagenBibliothekService
{
    /// <summary>
    /// Methods that change a record load it without AsNoTracking, so SaveChangesAsync writes the
    /// changed properties.
    /// </summary>
    private readonly RechnungDbContext _db;
    private readonly IVorlagenPfadService _pfade;
    private readonly IVorlagenPruefer _pruefer;
    private readonly EmbeddedTemplateDefaults _defaults;
    /// <summary>
    /// Holds the user data whose VorlagenAuswahl and VorlagenStandard maps store template ids as
    /// "D"-format Guid strings, keyed by "kind" or "kind|regime".
    /// </summary>
    private readonly EigeneDatenStorageService _storage;

    /// <summary>Initialisiert den Dienst.</summary>
    public VorlagenBibliothekService(RechnungDbContext db,
                                     IVorlagenPfadService pfade,
                                     IVorlagenPruefer pruefer,
                                     EmbeddedTemplateDefaults defaults,
                                     EigeneDatenStorageService storage)
    {
        _db = db;
        _pfade = pfade;
        _pruefer = pruefer;
        _defaults = defaults;
        _storage = storage;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<DokumentVorlage>> GetAllAsync(CancellationToken ct = default) =>
        await _db.DokumentVorlagen.AsNoTracking()
            .OrderBy(v => v.Typ)
            .ThenByDescending(v => v.IstWerkseinstellung)
            .ThenBy(v => v.Name)
            .ToListAsync(ct);

    /// <inheritdoc />
    public async Task<IReadOnlyList<DokumentVorlage>> GetEinsetzbareAsync(DocumentKind typ,
                                                                          TaxRegime? regime = null,
                                                                          CancellationToken ct = default)
    {
        // Only kind and validity are filtered in the database; the regime check runs in memory on
        // the loaded list.
        var liste = await _db.DokumentVorlagen.AsNoTracking()
            .Where(v => v.Typ == typ && v.IstGueltig)
            .ToListAsync(ct);

        // Descending on a bool puts factory defaults before user templates, then sorts by name.
        return liste
            .Where(v => PasstRegime(v, regime))
            .OrderByDescending(v => v.IstWerkseinstellung)
            .ThenBy(v => v.Name)
            .ToList();
    }

    /// <inheritdoc />
    public async Task<DokumentVorlage?> GetAusgewaehlteAsync(DocumentKind typ,
                                                             TaxRegime? regime = null,
                                                             CancellationToken ct = default)
    {
        // Loaded first so that both the explicit choice and the stored default are at hand for
        // every key.
        var daten = await _storage.LoadAsync().ConfigureAwait(false);
        var kandidaten = (await _db.DokumentVorlagen.AsNoTracking()
                .Where(v => v.Typ == typ && v.IstGueltig)
                .ToListAsync(ct))
            .Where(v => PasstRegime(v, regime))
            .ToList();

        // With no valid template of this kind that matches the regime, the caller gets null rather
        // than an invalid template.
        if (kandidaten.Count == 0)
            return null;

        // For kind K and regime R the keys are "K|R" and then "K", so a regime-specific choice
        // beats a kind-wide one.
        foreach (var schluessel in Schluessel(typ, regime))
        {
            // Within one key the explicit choice beats the stored default. A stored id only counts
            // if it is among the valid, regime-matching candidates, so a removed or invalid
            // template falls through to the next entry.
            foreach (var quelle in new[] { daten.VorlagenAuswahl, daten.VorlagenStandard })
            {
                // Missing keys and ids that don't parse as a Guid are skipped, not treated as
                // errors.
                if (!quelle.TryGetValue(schluessel, out var idText)
                    || !Guid.TryParse(idText, out var id))
                    continue;

                var treffer = kandidaten.FirstOrDefault(v => v.Id == id);
                if (treffer is not null)
                    return treffer;
            }
        }

        // No stored id matched: the first factory default wins, else the first candidate in
        // database order, since no ordering was applied.
        return kandidaten.FirstOrDefault(v => v.IstWerkseinstellung) ?? kandidaten[0];
    }

    /// <inheritdoc />
    public async Task SetzeAuswahlAsync(DocumentKind typ, Guid vorlageId, TaxRegime? regime = null,
                                        CancellationToken ct = default)
    {
        // The whole user data is loaded, changed and saved again.
        var daten = await _storage.LoadAsync().ConfigureAwait(false);
        // With a regime only the "K|R" entry is written, so the plain "K" choice stays as the
        // fallback for other regimes.
        daten.VorlagenAuswahl[SchluesselVon(typ, regime)] = vorlageId.ToString("D");
        await _storage.SaveAsync(daten).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<VorlagenInhalt> LadeInhaltAsync(Guid vorlageId, CancellationToken ct = default)
    {
        var vorlage = await _db.DokumentVorlagen.AsNoTracking()
            .FirstOrDefaultAsync(v => v.Id == vorlageId, ct);
        // An unknown id yields an unavailable result with a message instead of an exception.
        if (vorlage is null)
            return VorlagenInhalt.NichtVerfuegbar($"Vorlage {vorlageId} ist nicht registriert.");

        return LadeInhalt(vorlage);
    }

    /// <summary>Liest den Inhalt einer Vorlage – zuerst aus dem Ordner, dann aus dem Paket.</summary>
    private VorlagenInhalt LadeInhalt(DokumentVorlage vorlage)
    {
        // Relative paths resolve against the current folder, so changing the folder redirects
        // every relative record.
        var aktuellerPfad = _pfade.Aufloesen(vorlage.Pfad);
        if (File.Exists(aktuellerPfad))
        {
            // Lock and permission errors are swallowed so a factory default can still be served
            // from the package; other exceptions propagate.
            try
            {
                return VorlagenInhalt.VonDatei(File.ReadAllBytes(aktuellerPfad));
            }
            catch (IOException)
            {
                // Datei nicht gerade lesbar – fällt auf die Werkseinstellung zurück.
            }
            catch (UnauthorizedAccessException)
            {
                // Kein Zugriff – fällt auf die Werkseinstellung zurück.
            }
        }

        // Only factory defaults have a package fallback. The embedded resource is looked up by
        // bare file name, ignoring the subfolder stored in Pfad.
        if (vorlage.IstWerkseinstellung)
        {
            var paketDateiName = Path.GetFileName(vorlage.Pfad);
            var eingebettet = _defaults.LoadBytes(paketDateiName);
            // Null or empty bytes count as not found.
            if (eingebettet is { Length: > 0 })
                return VorlagenInhalt.VonWerkseinstellung(eingebettet);
        }

        // Reached for a user template without a readable file, or for a factory default without
        // embedded bytes.
        return VorlagenInhalt.NichtVerfuegbar(
            $"Die Datei zur Vorlage «{vorlage.Name}» wurde nicht gefunden: {aktuellerPfad}");
    }

    /// <inheritdoc />
    public async Task<DokumentVorlage> RegistriereAsync(string quellPfad, string name, DocumentKind typ,
                                                        TaxRegime? regime = null,
                                                        string? beschreibung = null,
                                                        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(quellPfad) || !File.Exists(quellPfad))
            throw new FileNotFoundException("Vorlagendatei nicht gefunden.", quellPfad);

        // ".html" and ".htm" give Html in any letter case; anything else, including no extension,
        // gives Word.
        var format = FormatAusEndung(Path.GetExtension(quellPfad));
        var zielOrdner = Path.Combine(_pfade.AktuellerOrdner, TemplateFileName.OrdnerFür(typ));
        Directory.CreateDirectory(zielOrdner);

        var dateiName = Path.GetFileName(quellPfad);
        // An existing file is never overwritten; if "a.docx" is taken, the copy becomes
        // "a_2.docx".
        var zielPfad = EindeutigerPfad(zielOrdner, dateiName);
        File.Copy(quellPfad, zielPfad, overwrite: false);

        // The copy in the folder is validated, not the source. An invalid template is still
        // registered, with IstGueltig false, which hides it from GetEinsetzbareAsync and
        // GetAusgewaehlteAsync.
        var pruefung = _pruefer.Pruefe(zielPfad, typ, regime);

        // An explicit regime wins; otherwise RegimeScope comes from the file name, and null means
        // regime-neutral.
        var vorlage = new DokumentVorlage
        {
            Name = await EindeutigerNameAsync(name, typ, ct).ConfigureAwait(false),
            Beschreibung = beschreibung,
            // Pfad relativ zum Ordner ablegen, damit ein Ordnerwechsel greift.
            Pfad = MacheRelativWennMoeglich(zielPfad),
            Format = format,
            Typ = typ,
            RegimeScope = regime ?? RegimeAusDateiname(dateiName),
            IstGueltig = pruefung.IstGueltig,
            IstWerkseinstellung = false,
            ErstelltAm = DateTime.UtcNow,
            GeaendertAm = DateTime.UtcNow
        };

        _db.DokumentVorlagen.Add(vorlage);
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
        return vorlage;
    }

    /// <inheritdoc />
    public async Task<VorlagenPruefung> RepariereAsync(Guid vorlageId, string quellPfad, TaxRegime? regime = null,
                                                       CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(quellPfad) || !File.Exists(quellPfad))
            throw new FileNotFoundException("Datei zum Wiederherstellen nicht gefunden.", quellPfad);

        // Loaded with tracking so the new validity and timestamp are saved.
        var vorlage = await _db.DokumentVorlagen.FirstOrDefaultAsync(v => v.Id == vorlageId, ct)
                      ?? throw new InvalidOperationException($"Vorlage {vorlageId} ist nicht registriert.");

        // The file is replaced at the record's existing location, so Pfad, Name and the stored
        // selections stay unchanged.
        var zielPfad = _pfade.Aufloesen(vorlage.Pfad);
        var zielOrdner = Path.GetDirectoryName(zielPfad);
        if (!string.IsNullOrWhiteSpace(zielOrdner))
            Directory.CreateDirectory(zielOrdner);

        // Overwrites any existing file. The validation result is stored and returned even when it
        // is invalid.
        File.Copy(quellPfad, zielPfad, overwrite: true);
        var pruefung = _pruefer.Pruefe(zielPfad, vorlage.Typ, regime);

        vorlage.IstGueltig = pruefung.IstGueltig;
        vorlage.GeaendertAm = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
        return pruefung;
    }

    /// <inheritdoc />
    public async Task<VorlagenPruefung> PruefeUndAktualisiereAsync(Guid vorlageId, TaxRegime? regime = null,
                                                                   CancellationToken ct = default)
    {
        var vorlage = await _db.DokumentVorlagen.FirstOrDefaultAsync(v => v.Id == vorlageId, ct)
                      ?? throw new InvalidOperationException($"Vorlage {vorlageId} ist nicht registriert.");

        // There is no existence check here; the resolved path goes to the validator as is.
        var pfad = _pfade.Aufloesen(vorlage.Pfad);
        var pruefung = _pruefer.Pruefe(pfad, vorlage.Typ, regime);

        vorlage.IstGueltig = pruefung.IstGueltig;
        vorlage.GeaendertAm = DateTime.UtcNow;
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
        return pruefung;
    }

    /// <inheritdoc />
    public async Task ExportiereAsync(Guid vorlageId, string zielPfad, CancellationToken ct = default)
    {
        var vorlage = await _db.DokumentVorlagen.AsNoTracking()
            .FirstOrDefaultAsync(v => v.Id == vorlageId, ct)
            ?? throw new InvalidOperationException($"Vorlage {vorlageId} ist nicht registriert.");

        var quelle = _pfade.Aufloesen(vorlage.Pfad);
        // Unlike LadeInhalt there is no package fallback, so a factory default whose file is
        // missing can't be exported.
        if (!File.Exists(quelle))
            throw new FileNotFoundException("Vorlagendatei nicht gefunden.", quelle);

        var zielOrdner = Path.GetDirectoryName(zielPfad);
        if (!string.IsNullOrWhiteSpace(zielOrdner))
            Directory.CreateDirectory(zielOrdner);

        // An existing file at the target is overwritten.
        File.Copy(quelle, zielPfad, overwrite: true);
        // The copy runs synchronously; this line only completes the async method.
        await Task.CompletedTask.ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<int> SynchronisiereWerkseinstellungenAsync(CancellationToken ct = default)
    {
        // Tracked query, so RegimeScope changes to these records are saved.
        var vorhandene = await _db.DokumentVorlagen
            .Where(v => v.IstWerkseinstellung)
            .ToListAsync(ct);

        var daten = await _storage.LoadAsync().ConfigureAwait(false);
        // Only hinzugefuegt is returned; nachgefuehrt only decides whether the database needs
        // saving.
        var hinzugefuegt = 0;
        var nachgefuehrt = 0;

        // Standard-Dateinamen zuerst legen, damit «Standard» gezielt in die
        // Standardauswahl des Typs rutscht und andere Varianten nicht
        // zufällig zuerst dran sind.
        foreach (var dateiName in _defaults.DefaultFileNames
                     .OrderBy(name => IstStandardVariante(name) ? 0 : 1)
                     .ThenBy(name => name, StringComparer.OrdinalIgnoreCase))
        {
            // A cancellation here aborts before either save at the end of the method.
            ct.ThrowIfCancellationRequested();

            // File names that TemplateFileName can't parse are skipped without notice.
            if (!TemplateFileName.TryParse(dateiName, out var dateiNamensTeile)
                || dateiNamensTeile is null)
                continue;

            var erwarteterScope = TemplateFileName.ScopeOf(dateiNamensTeile.RegimeToken);
            // Existing records are matched by file name alone, ignoring case and the folder part
            // of Pfad.
            var vorhandene1 = vorhandene.FirstOrDefault(
                v => string.Equals(Path.GetFileName(v.Pfad), dateiName, StringComparison.OrdinalIgnoreCase));

            if (vorhandene1 is { } vorhandenerEintrag)
            {
                // Werkseinstellungen gehören dem Programm: der Geltungsbereich wird
                // beim Start stets auf das aktuelle Muster des Dateinamens nachgeführt.
                // Vom Nutzer selbst angelegte Vorlagen bleiben davon unberührt.
                if (vorhandenerEintrag.RegimeScope != erwarteterScope)
                {
                    Trace.WriteLine(
                        $"[vorlagen] {vorhandenerEintrag.Name}: RegimeScope {vorhandenerEintrag.RegimeScope?.ToString() ?? "alle"} "
                        + $"-> {erwarteterScope?.ToString() ?? "alle"} (aus Dateiname)");
                    vorhandenerEintrag.RegimeScope = erwarteterScope;
                    vorhandenerEintrag.GeaendertAm = DateTime.UtcNow;
                    nachgefuehrt++;
                }

                // This also runs for existing records, so a key missing from VorlagenStandard is
                // filled again.
                SetzeStandardFallsLeer(daten, dateiNamensTeile.Kind, erwarteterScope, vorhandenerEintrag.Id);
                continue;
            }

            // The display name is the file name without its extension, for example "x.docx" gives
            // "x".
            var name = Path.GetFileNameWithoutExtension(dateiName);
            var vorlage = new DokumentVorlage
            {
                Name = name,
                Beschreibung = $"Werkseinstellung ({dateiNamensTeile.Kind})",
                // Relativ zum Paketordner; der Dateiname trägt Typ/Variante/Regime.
                Pfad = Path.Combine(TemplateFileName.OrdnerFür(dateiNamensTeile.Kind), dateiName),
                Format = VorlagenFormat.Word,
                Typ = dateiNamensTeile.Kind,
                RegimeScope = erwarteterScope,
                IstGueltig = true,
                IstWerkseinstellung = true,
                ErstelltAm = DateTime.UtcNow,
                GeaendertAm = DateTime.UtcNow
            };

            _db.DokumentVorlagen.Add(vorlage);
            hinzugefuegt++;
            // Because of the sort, a Standard variant claims the default for its kind and regime
            // key before other variants with the same key.
            SetzeStandardFallsLeer(daten, dateiNamensTeile.Kind, erwarteterScope, vorlage.Id);
        }

        // The database is written only when something changed, but the user data is saved on every
        // call.
        if (hinzugefuegt > 0 || nachgefuehrt > 0)
            await _db.SaveChangesAsync(ct).ConfigureAwait(false);

        // Standardauswahlen sichern.
        await _storage.SaveAsync(daten).ConfigureAwait(false);

        // Records whose scope was only adjusted are not counted.
        return hinzugefuegt;
    }

    /// <summary>Setzt eine Werkseinstellung als Standard, falls noch keine gewählt ist.</summary>
    private static void SetzeStandardFallsLeer(EigeneDaten daten, DocumentKind typ,
                                               TaxRegime? regime, Guid vorlageId)
    {
        var schluessel = SchluesselVon(typ, regime);
        // An existing entry is never replaced, so the first file processed for a key keeps it.
        if (!daten.VorlagenStandard.ContainsKey(schluessel))
            daten.VorlagenStandard[schluessel] = vorlageId.ToString("D");
    }

    /// <inheritdoc />
    public async Task LoescheAsync(Guid vorlageId, CancellationToken ct = default)
    {
        // An unknown id is a no-op.
        var vorlage = await _db.DokumentVorlagen.FirstOrDefaultAsync(v => v.Id == vorlageId, ct);
        if (vorlage is null)
            return;

        if (vorlage.IstWerkseinstellung)
            throw new InvalidOperationException("Werkseinstellungen können nicht entfernt werden.");

        // Only the record is removed. The file stays in the folder, and stored selections that
        // name this id stop matching in GetAusgewaehlteAsync.
        _db.DokumentVorlagen.Remove(vorlage);
        await _db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Schlüssel nach der Fallback-Kette: typspezifisch+Regime, dann typspezifisch.</summary>
    private static IEnumerable<string> Schluessel(DocumentKind typ, TaxRegime? regime)
    {
        // Without a regime only the plain kind key is yielded.
        if (regime is { } r)
            yield return SchluesselVon(typ, r);

        // Same string as SchluesselVon(typ, null), so both methods address the same map entries.
        yield return typ.ToString();
    }

    /// <summary>Auswahl-Schlüssel: typspezifisch bzw. typspezifisch+Regime.</summary>
    private static string SchluesselVon(DocumentKind typ, TaxRegime? regime) =>
        regime is { } r ? $"{typ}|{r}" : typ.ToString();

    /// <summary>
    /// Passt die Vorlage zum Ziel-Regime (<see cref="DokumentVorlage.RegimeScope"/> =
    /// <c>null</c> bedeutet: regimeneutral).
    /// </summary>
    private static bool PasstRegime(DokumentVorlage vorlage, TaxRegime? regime) =>
        regime is null || vorlage.RegimeScope is null || vorlage.RegimeScope == regime;

    /// <summary>
    /// Used only to order synchronisation; a name that can't be parsed counts as not Standard.
    /// </summary>
    private static bool IstStandardVariante(string dateiName) =>
        TemplateFileName.TryParse(dateiName, out var teile)
        && teile is not null
        && string.Equals(teile.Variante, "Standard", StringComparison.OrdinalIgnoreCase);

    /// <summary>Leitet das Regime aus dem Dateinamen ab (<c>null</c> bei regimeneutralem Token).</summary>
    private static TaxRegime? RegimeAusDateiname(string dateiName)
    {
        // A name that can't be parsed gives null, which means regime-neutral.
        if (!TemplateFileName.TryParse(dateiName, out var teile) || teile is null)
            return null;

        return TemplateFileName.ScopeOf(teile.RegimeToken);
    }

    /// <summary>Ermittelt das Vorlagenformat aus der Dateiendung.</summary>
    private static VorlagenFormat FormatAusEndung(string endung) =>
        endung.Equals(".html", StringComparison.OrdinalIgnoreCase)
        || endung.Equals(".htm", StringComparison.OrdinalIgnoreCase)
            ? VorlagenFormat.Html
            : VorlagenFormat.Word;

    /// <summary>Liefert einen freien Zieldateinamen, ohne bestehende Dateien zu überschreiben.</summary>
    private static string EindeutigerPfad(string ordner, string dateiName)
    {
        var ziel = Path.Combine(ordner, dateiName);
        if (!File.Exists(ziel))
            return ziel;

        var basis = Path.GetFileNameWithoutExtension(dateiName);
        var endung = Path.GetExtension(dateiName);
        // Counts up from 2 until a free name exists: "a_2.docx", then "a_3.docx", and so on.
        for (int i = 2; ; i++)
        {
            var kandidat = Path.Combine(ordner, $"{basis}_{i}{endung}");
            if (!File.Exists(kandidat))
                return kandidat;
        }
    }

    /// <summary>Liefert einen in der Bibliothek freien Anzeigenamen.</summary>
    private async Task<string> EindeutigerNameAsync(string? name, DocumentKind typ, CancellationToken ct)
    {
        // A blank name becomes "<kind> Vorlage"; any other name is trimmed first.
        var basis = string.IsNullOrWhiteSpace(name) ? $"{typ} Vorlage" : name.Trim();
        if (!await _db.DokumentVorlagen.Where(v => v.Name == basis).AnyAsync(ct))
            return basis;

        // Names are unique across all kinds; if "Muster" is taken, the next tries are "Muster (2)"
        // and then "Muster (3)".
        for (int i = 2; ; i++)
        {
            var kandidat = $"{basis} ({i})";
            if (!await _db.DokumentVorlagen.AnyAsync(v => v.Name == kandidat, ct))
                return kandidat;
        }
    }

    /// <summary>Wandelt einen Pfad unterhalb des Vorlagenordners in einen relativen Pfad um.</summary>
    private string MacheRelativWennMoeglich(string absoluterPfad)
    {
        // A file under the folder becomes relative, for example folder "C:\T" and file
        // "C:\T\X\a.docx" give "X\a.docx".
        var relativ = Path.GetRelativePath(_pfade.AktuellerOrdner, absoluterPfad);
        // A path outside the folder starts with ".." and stays absolute; on another drive
        // GetRelativePath already returns the absolute path.
        return relativ.StartsWith("..", StringComparison.Ordinal) ? absoluterPfad : relativ;
    }
}
