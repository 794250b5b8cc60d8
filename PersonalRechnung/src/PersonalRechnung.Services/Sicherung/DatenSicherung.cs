/*
 * Copies every business table of the database into one JSON file and restores a database from such
 * a file. Export reads each table untracked and writes a SicherungsDokument. Reading parses the
 * file and checks its format marker and version. Import reads the file first and takes a file copy
 * of the current database. Then, inside one transaction, it empties all tables with dependent
 * tables first and refills them with referenced tables first. Reading and writing both build their
 * serializer options from the same map of navigation names taken from the EF model.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Data;
using PersonalRechnung.Printing;

namespace PersonalRechnung.Services.Sicherung;

/// <summary>
/// Ergebnis einer Wiederherstellung aus einer Sicherung: Anzahl der importierten Datensätze
/// sowie der Pfad der Sicherungskopie des vorherigen Datenbankzustands.
/// </summary>
public sealed record DatenSicherungErgebnis(int Datensaetze, string? Sicherungskopie);

public sealed class DatenSicherungService : IDatenSicherungService
{
    /// <summary>
    /// Each operation creates and disposes its own context; no context is kept between calls.
    /// </summary>
    private readonly RechnungDbContextFactory _factory;
    /// <summary>
    /// Optional; without it, exported files carry an empty AppVersion.
    /// </summary>
    private readonly IAppVersionService? _versionService;

    public DatenSicherungService(RechnungDbContextFactory factory, IAppVersionService? versionService = null)
    {
        _factory = factory;
        _versionService = versionService;
    }

    public async Task<SicherungsDokument> ExportiereAsync(string zielPfad, CancellationToken ct = default)
    {
        await using var db = _factory.CreateDbContext();

        // Every table is loaded completely into memory before serialisation. Rechnungen ignores
        // global query filters so rows those filters would hide are exported too, matching the
        // unfiltered delete in LeereAsync.
        var dokument = new SicherungsDokument
        {
            AppVersion = ErmittleAppVersion(),
            ErstelltUtc = DateTimeOffset.UtcNow,
            Kunden = await db.Kunden.AsNoTracking().ToListAsync(ct),
            Rechnungen = await db.Rechnungen.AsNoTracking().IgnoreQueryFilters().ToListAsync(ct),
            Positionen = await db.Positionen.AsNoTracking().ToListAsync(ct),
            Artikel = await db.Artikel.AsNoTracking().ToListAsync(ct),
            Kontakte = await db.Kontakte.AsNoTracking().ToListAsync(ct),
            Konten = await db.Konten.AsNoTracking().ToListAsync(ct),
            Zahlungen = await db.Zahlungen.AsNoTracking().ToListAsync(ct),
            Mahnungen = await db.Mahnungen.AsNoTracking().ToListAsync(ct),
            ZahlungsZuordnungen = await db.ZahlungsZuordnungen.AsNoTracking().ToListAsync(ct),
            RechnungsNummern = await db.RechnungsNummern.AsNoTracking().ToListAsync(ct),
            NummernReservierungen = await db.NummernReservierungen.AsNoTracking().ToListAsync(ct),
            DokumentVorlagen = await db.DokumentVorlagen.AsNoTracking().ToListAsync(ct),
            DokumentArtefakte = await db.DokumentArtefakte.AsNoTracking().ToListAsync(ct)
        };

        // GetFullPath first, so a bare file name resolves against the current directory; the
        // directory is created only when one can be derived.
        var verzeichnis = Path.GetDirectoryName(Path.GetFullPath(zielPfad));
        if (!string.IsNullOrWhiteSpace(verzeichnis))
            Directory.CreateDirectory(verzeichnis);

        // The options come from the same navigation-name map that LeseAsync uses, so a written
        // file is read back with matching settings.
        var inhalt = JsonSerializer.Serialize(dokument, SicherungsJson.Erstelle(Navigationsnamen(db)));
        await File.WriteAllTextAsync(zielPfad, inhalt, ct);
        return dokument;
    }

    public async Task<SicherungsDokument> LeseAsync(string quellPfad, CancellationToken ct = default)
    {
        if (!File.Exists(quellPfad))
            throw new FileNotFoundException("Sicherungsdatei nicht gefunden.", quellPfad);

        string inhalt = await File.ReadAllTextAsync(quellPfad, ct);

        SicherungsDokument? dokument;
        try
        {
            // The context is opened only to reach the EF model for the navigation-name map; no
            // data is queried.
            await using var tempDb = _factory.CreateDbContext();
            dokument = JsonSerializer.Deserialize<SicherungsDokument>(inhalt, SicherungsJson.Erstelle(Navigationsnamen(tempDb)));
        }
        catch (JsonException ex)
        {
            // A missing required property (Format, FormatVersion) also surfaces as JsonException
            // and ends up here.
            throw new InvalidDataException("Die Datei ist keine gültige Sicherungsdatei (JSON-Fehler).", ex);
        }

        // Happens when the file holds the JSON literal null.
        if (dokument is null)
            throw new InvalidDataException("Die Sicherungsdatei ist leer.");

        if (!string.Equals(dokument.Format, SicherungsDokument.FormatKennung, StringComparison.Ordinal))
            throw new InvalidDataException(
                $"Unbekanntes Dateiformat '{dokument.Format}'. Erwartet wird '{SicherungsDokument.FormatKennung}'.");

        // Exact match only: both older and newer versions are refused.
        if (dokument.FormatVersion != SicherungsDokument.AktuelleFormatVersion)
            throw new InvalidDataException(
                $"Formatversion {dokument.FormatVersion} wird nicht unterstützt " +
                $"(unterstützt wird {SicherungsDokument.AktuelleFormatVersion}).");

        return dokument;
    }

    public async Task<DatenSicherungErgebnis> ImportiereAsync(string quellPfad, CancellationToken ct = default)
    {
        // The file is fully read and validated before anything is copied or deleted, so a bad file
        // leaves the database untouched.
        SicherungsDokument dokument = await LeseAsync(quellPfad, ct);
        await using var db = _factory.CreateDbContext();

        // Vor jedem destruktiven Import wird eine Kopie der aktuellen Datenbank angelegt
        // (SQLite VACUUM INTO).
        string? sicherungskopie = await ErstelleSicherungskopieAsync(db, ct);

        // Der gesamte Austausch läuft in einer Transaktion: ist er unvollständig, bleibt die
        // bisherige Datenlage unverändert.
        IDbContextTransaction transaktion = await db.Database.BeginTransactionAsync(ct);
        // If emptying, refilling or the commit throws, the transaction is disposed without a
        // commit and its changes are rolled back; the safety copy stays on disk either way.
        try
        {
            await LeereAsync(db, ct);
            await FuelleAsync(db, dokument, ct);
            await transaktion.CommitAsync(ct);
            // The count comes from the lists in the file, not from rows read back from the
            // database.
            return new DatenSicherungErgebnis(dokument.Datensaetze, sicherungskopie);
        }
        finally
        {
            await transaktion.DisposeAsync();
        }
    }

    /// <summary>
    /// Ordnet jedem CLR-Typ die Namen seiner Navigationseigenschaften zu. Navigationen auf
    /// eigene (Owned-)Typen werden nicht aufgenommen.
    /// </summary>
    private static Dictionary<Type, HashSet<string>> Navigationsnamen(RechnungDbContext db)
    {
        // Example: an entity with one reference navigation, one owned navigation and one skip
        // navigation gets a set of two names; an entity left with no names gets no entry at all.
        var namen = new Dictionary<Type, HashSet<string>>();
        foreach (IEntityType entitaet in db.Model.GetEntityTypes())
        {
            if (entitaet.ClrType is null)
                continue;

            HashSet<string> navigationen = entitaet.GetNavigations()
                .Where(navigation => !navigation.ForeignKey.IsOwnership)
                .Select(navigation => navigation.Name)
                .Concat(entitaet.GetSkipNavigations().Select(navigation => navigation.Name))
                .ToHashSet(StringComparer.Ordinal);

            if (navigationen.Count > 0)
                namen[entitaet.ClrType] = navigationen;
        }

        return namen;
    }

    /// <summary>
    /// The bulk statements run directly against the database, bypassing the change tracker, within
    /// the caller's transaction. Tables that hold foreign keys are emptied before the tables they
    /// point to, so no delete removes a row that is still referenced.
    /// </summary>
    private static async Task LeereAsync(RechnungDbContext db, CancellationToken ct)
    {
        // Kunden verweisen auf ihren Ansprechpartner, Kontakte auf ihren Kunden: den Verweis der Kunden zuerst lösen.
        await db.Kunden.ExecuteUpdateAsync(s => s.SetProperty(k => k.AnsprechpartnerId, (Guid?)null), ct);
        await db.DokumentArtefakte.ExecuteDeleteAsync(ct);
        await db.ZahlungsZuordnungen.ExecuteDeleteAsync(ct);
        await db.Positionen.ExecuteDeleteAsync(ct);
        await db.Mahnungen.ExecuteDeleteAsync(ct);
        await db.Zahlungen.ExecuteDeleteAsync(ct);
        await db.NummernReservierungen.ExecuteDeleteAsync(ct);
        // Query filters are ignored so rows hidden from normal queries are deleted as well and do
        // not survive the import.
        await db.Rechnungen.IgnoreQueryFilters().ExecuteDeleteAsync(ct);
        await db.Kontakte.ExecuteDeleteAsync(ct);
        await db.Artikel.ExecuteDeleteAsync(ct);
        await db.Kunden.ExecuteDeleteAsync(ct);
        await db.Konten.ExecuteDeleteAsync(ct);
        await db.DokumentVorlagen.ExecuteDeleteAsync(ct);
        await db.RechnungsNummern.ExecuteDeleteAsync(ct);
    }

    /// <summary>
    /// Each table is saved and the tracker cleared before the next, so every later batch only
    /// references keys already written in this transaction.
    /// </summary>
    private static async Task FuelleAsync(RechnungDbContext db, SicherungsDokument dokument, CancellationToken ct)
    {
        // Reihenfolge folgt den Beziehungen: übergeordnete Datensätze zuerst (FK-Auflösung)
        await SpeichereAsync(db, dokument.RechnungsNummern, ct);
        await SpeichereAsync(db, dokument.DokumentVorlagen, ct);
        await SpeichereAsync(db, dokument.Konten, ct);
        // Kunden zuerst ohne Ansprechpartner; der Verweis wird gesetzt, sobald die Kontakte stehen.
        var ansprechpartner = dokument.Kunden.Select(k => (Kunde: k, Id: k.AnsprechpartnerId)).ToList();
        // The original ids were captured in the list above before being cleared here. This changes
        // the Kunde objects of the document itself; the loop below restores them.
        dokument.Kunden.ForEach(k => k.AnsprechpartnerId = null);
        await SpeichereAsync(db, dokument.Kunden, ct);
        await SpeichereAsync(db, dokument.Kontakte, ct);
        // Attach marks each customer, whose key is already set, as unchanged, so assigning the id
        // afterwards becomes an UPDATE of that column. Example: a customer whose contact has id X
        // is inserted with null, contact X is inserted, then the customer is updated to X.
        foreach (var (kunde, id) in ansprechpartner)
            db.Attach(kunde).Entity.AnsprechpartnerId = id;
        await db.SaveChangesAsync(ct);
        // Drops the attached customers so the following batches start with an empty tracker.
        db.ChangeTracker.Clear();
        await SpeichereAsync(db, dokument.Artikel, ct);
        await SpeichereAsync(db, dokument.Rechnungen, ct);
        await SpeichereAsync(db, dokument.NummernReservierungen, ct);
        await SpeichereAsync(db, dokument.Positionen, ct);
        await SpeichereAsync(db, dokument.Mahnungen, ct);
        await SpeichereAsync(db, dokument.Zahlungen, ct);
        await SpeichereAsync(db, dokument.ZahlungsZuordnungen, ct);
        await SpeichereAsync(db, dokument.DokumentArtefakte, ct);
    }

    private static async Task SpeichereAsync<T>(RechnungDbContext db, List<T> datensaetze, CancellationToken ct)
        where T : class
    {
        // An empty list causes no save round trip.
        if (datensaetze.Count == 0)
            return;

        db.AddRange(datensaetze);
        await db.SaveChangesAsync(ct);
        // Clearing drops the just-saved entities, so later AddRange calls neither save them again
        // nor clash with other instances carrying the same key.
        db.ChangeTracker.Clear();
    }

    /// <summary>
    /// Legt per VACUUM INTO eine Kopie der aktuellen Datenbankdatei neben ihr an. Liefert null,
    /// wenn keine Datenbankdatei vorliegt oder die Kopie nicht angelegt werden kann.
    /// </summary>
    private static async Task<string?> ErstelleSicherungskopieAsync(RechnungDbContext db, CancellationToken ct)
    {
        try
        {
            // For a file-based connection DataSource is the file path. An empty value, or a path
            // that is not an existing file, yields null.
            string pfad = db.Database.GetDbConnection().DataSource;
            if (string.IsNullOrWhiteSpace(pfad) || !File.Exists(pfad))
                return null;

            // Appends a UTC timestamp in yyyyMMdd-HHmmss form to the database path, so the copy
            // lands in the same folder as the database.
            var ziel = $"{pfad}.vor-import-{DateTime.UtcNow:yyyyMMdd-HHmmss}";
            // The {0} placeholder passes the target path as a parameter instead of splicing it
            // into the SQL text.
            await db.Database.ExecuteSqlRawAsync("VACUUM INTO {0}", new object[] { ziel }, ct);
            return ziel;
        }
        catch
        {
            // Nicht jeder Datenbankanbieter unterstützt VACUUM INTO (z. B. SQL Server);
            // der Import darf wegen einer fehlenden Kopie nicht scheitern.
            return null;
        }
    }

    private string ErmittleAppVersion()
    {
        try
        {
            // A null service or a null version gives an empty string. Any exception is swallowed
            // below, so export never fails on the version lookup.
            return _versionService?.GetVersionInfo().AppVersion ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
