/*
 * Rebuilds the application database and fills it with demo data through the regular services. Both
 * full seeds delete and recreate the database and clear the remaining rows in foreign-key order.
 * They then run fixed steps through RunStepAsync: accounts, customers, articles and invoices, with
 * the marketing seed saving a company profile first. The random seed draws its values from Bogus
 * and the SeedData generators, while the marketing seed builds four customers, four articles and
 * four invoices from static tables. SeedTeilAsync runs any subset of the random steps without a
 * reset; invoices read the stored company data and the active accounts, so those must exist before
 * them.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using PersonalRechnung.Services;
using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Core.Models.ValueObjects;
using PersonalRechnung.Data;
using PersonalRechnung.Localization;

namespace PersonalRechnung.Data;

/// <summary>
/// Seeding der Datenbank mit Demo-Daten – Konten, Kunden, Artikel und Rechnungen – direkt gegen den
/// <see cref="RechnungDbContext"/> und die Services. Wird per DI injiziert.
///
/// Debug-/Entwickler-Tool: Der Standard-Seed erzeugt viele zufällige Datensätze, der Marketing-Seed einen kleinen,
/// festen Vorzeigedatensatz. Beide bauen die Datenbank zuvor vollständig neu auf.
/// </summary>
public sealed class DemoDataService : IDemoDataService
{
    /// <summary>
    /// Sizes of the random full seed: SeedKundenTeilAsync reserves exactly KundenAnzahl customer
    /// numbers up front, and SeedArtikelTeilAsync passes ArtikelAnzahl to the generator.
    /// </summary>
    private const int KundenAnzahl = 240;
    private const int ArtikelAnzahl = 200;

    // Anzahl der Demo-Rechnungen, verteilt vom Jahresanfang bis heute.
    private const int RechnungenAnzahl = 280;

    // Anteil vollständig bezahlter Rechnungen
    private const double BezahltAnteil = 0.5;

    /// <summary>
    /// The context is used directly for the schema rebuild, the reset and the customer numbers; all
    /// other writes go through the services below.
    /// </summary>
    private readonly RechnungDbContext _db;
    private readonly IKundenService _kundenService;
    private readonly IArtikelService _artikelService;
    private readonly IRechnungService _rechnungService;
    private readonly IKontoService _kontoService;
    private readonly EigeneDatenStorageService _eigeneDatenStorage;

    /// <summary>
    /// Only stores the dependencies; no work happens until one of the seed methods is called.
    /// </summary>
    public DemoDataService(
        RechnungDbContext db,
        IKundenService kundenService,
        IArtikelService artikelService,
        IRechnungService rechnungService,
        IKontoService kontoService,
        EigeneDatenStorageService eigeneDatenStorage)
    {
        _db = db;
        _kundenService = kundenService;
        _artikelService = artikelService;
        _rechnungService = rechnungService;
        _kontoService = kontoService;
        _eigeneDatenStorage = eigeneDatenStorage;
    }

    /// <summary>
    /// Vollständiger Neuaufbau: Die Datenbank wird gelöscht und neu angelegt, alle Datensätze werden entfernt,
    /// dann werden Konten, 240 Kunden, 200 Artikel und 280 Rechnungen mit Zahlungen erzeugt.
    /// </summary>
    public async Task SeedAsync(CancellationToken ct = default)
    {
        // Schema deterministisch neu anlegen: eine veraltete Datenbank würde sonst beim späteren
        // Löschen an fehlenden Spalten scheitern. Daher zuerst löschen, dann neu anlegen.
        await _db.Database.EnsureDeletedAsync(ct);
        // Drops pooled SQLite connections after the delete, so EnsureCreatedAsync works on a fresh
        // connection to the recreated database.
        SqliteConnection.ClearAllPools();
        await _db.Database.EnsureCreatedAsync(ct);

        // Clears leftover rows and the invoice-year counter before any step runs;
        // ResetDatabaseAsync shows the removal order.
        await ResetDatabaseAsync(ct);

        // The steps run strictly in this order, because SeedRechnungenTeilAsync throws when
        // customers or articles are missing. The message string each step returns is discarded
        // here.
        await RunStepAsync("Konten", SeedKontenTeilAsync, ct);
        await RunStepAsync("Kunden", SeedKundenTeilAsync, ct);
        await RunStepAsync("Artikel", SeedArtikelTeilAsync, ct);
        await RunStepAsync("Rechnungen", SeedRechnungenTeilAsync, ct);
    }

    /// <summary>
    /// Erzeugt eine kleine Sammlung vorzeigbarer Demo-Daten: vier Kunden mit festen deutschen Namen, vier Artikel,
    /// vier Rechnungen in verschiedenen Zuständen (Entwurf, überfällig, offen, bezahlt) sowie ein Firmenprofil
    /// (Name, Telefon, Standardwerte und Bankverbindung) für den Mandantenkopf.
    ///
    /// Zuerst werden alle Bestandsdaten entfernt (wie beim Standard-Seed), dann werden
    /// Firmendaten/Kunden/Artikel/Rechnungen über die normalen Service-Methoden angelegt.
    /// </summary>
    public async Task SeedMarketingAsync(CancellationToken ct = default)
    {
        // Identischer Pfad zum Standard-Seeding: alle bestehenden Datensätze vorweg entfernen.
        await _db.Database.EnsureDeletedAsync(ct);
        SqliteConnection.ClearAllPools();
        await _db.Database.EnsureCreatedAsync(ct);
        await ResetDatabaseAsync(ct);

        // Company data is saved first because the accounts step builds its accounts from the
        // loaded company data, and the invoice step copies the tax mode, tax numbers, bank details
        // and phrases from it.
        await RunStepAsync("Firmendaten", SeedMarketingFirmendatenAsync, ct);

        // Reihenfolge spiegelt die Standard-Seeding-Aufrufkette, ersetzt nur die Generierung je Schritt.
        await RunStepAsync("Konten", SeedKontenTeilAsync, ct);
        // The marketing steps replace the random generators. The invoice step looks up customers
        // by name and articles by number from the two static tables, so the tables and that step
        // must be changed together.
        await RunStepAsync("Kunden", SeedMarketingKundenAsync, ct);
        await RunStepAsync("Artikel", SeedMarketingArtikelAsync, ct);
        await RunStepAsync("Rechnungen", SeedMarketingRechnungenAsync, ct);
    }

    /// <summary>
    /// Führt einen einzelnen Seed-Schritt aus und verpackt einen etwaigen Fehler mit dem Schrittnamen, damit die
    /// Fehlermeldung sagt, welcher Schritt abgebrochen ist, statt nur die nackten Datenbankmeldungen.
    /// </summary>
    private static async Task RunStepAsync(string name, Func<CancellationToken, Task> step, CancellationToken ct)
    {
        // Every exception, including an OperationCanceledException raised through ct, is rethrown
        // as InvalidOperationException with the step name in the message and the original as
        // InnerException; callers that handle cancellation must inspect the inner exception.
        try
        {
            await step(ct);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Seeding-Schritt „{name}“ fehlgeschlagen: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Seedet nur ausgewählte Bereiche, ohne die anderen Bereiche anzufassen.
    /// Rechnungen benötigen Kunden und Artikel; fehlende Konten werden bei Bedarf zuerst ergänzt.
    /// </summary>
    public async Task<IReadOnlyList<string>> SeedTeilAsync(
        bool konten,
        bool kunden,
        bool artikel,
        bool rechnungen,
        CancellationToken ct = default)
    {
        // One message is appended per selected flag, always in the order accounts, customers,
        // articles, invoices; with all flags false the list stays empty. Nothing is deleted and
        // exceptions are not wrapped, so repeated calls add further customers, articles and
        // invoices to the existing ones.
        var meldungen = new List<string>();

        if (konten)
        {
            meldungen.Add(await SeedKontenTeilAsync(ct));
        }

        if (kunden)
        {
            meldungen.Add(await SeedKundenTeilAsync(ct));
        }

        if (artikel)
        {
            meldungen.Add(await SeedArtikelTeilAsync(ct));
        }

        // This runs after the customer and article steps, so selecting all four flags on an empty
        // database works; selecting invoices alone requires customers and articles that already
        // exist.
        if (rechnungen)
        {
            meldungen.Add(await SeedRechnungenTeilAsync(ct));
        }

        return meldungen;
    }

    private async Task<string> SeedKontenTeilAsync(CancellationToken ct)
    {
        var daten = await _eigeneDatenStorage.LoadAsync();

        // Bestehende aktive Konten bleiben unverändert.
        if ((await _kontoService.GetAllActiveAsync(ct)).Count > 0)
        {
            return AppText.Get("Dev_Seed_KontenVorhanden");
        }

        // Accounts are derived from the stored company data and created one at a time through the
        // account service; the message reports how many were generated.
        var konten = SeedData.GenerateKontenFromEigeneDaten(daten);
        foreach (var konto in konten)
        {
            await _kontoService.CreateAsync(konto, ct);
        }

        return AppText.Format("Dev_Seed_KontenAngelegt", konten.Count);
    }

    private async Task<string> SeedKundenTeilAsync(CancellationToken ct)
    {
        // All KundenAnzahl numbers are fetched before generating, because the generator takes a
        // synchronous Func<string> that cannot await the number service. The callback dequeues one
        // number per call, so a 241st call would throw from the empty queue.
        var kundenNummernService = new KundenNummerService(_db);
        var kundenNummern = new Queue<string>();
        for (var i = 0; i < KundenAnzahl; i++)
        {
            kundenNummern.Enqueue(await kundenNummernService.GetNextKundenNummerAsync());
        }

        var kunden = SeedData.GenerateKunden(KundenAnzahl, () => kundenNummern.Dequeue());
        foreach (var kunde in kunden)
        {
            // The first generated contact becomes the primary contact; a customer without contacts
            // keeps whatever the generator assigned.
            var primary = kunde.Kontakte.FirstOrDefault();
            if (primary is not null)
            {
                kunde.Ansprechpartner = primary;
                kunde.AnsprechpartnerId = primary.Id;
            }

            await _kundenService.SaveCustomerAsync(kunde, ct);
        }

        return AppText.Format("Dev_Seed_KundenHinzugefuegt", kunden.Count);
    }

    private async Task<string> SeedArtikelTeilAsync(CancellationToken ct)
    {
        // Articles are created one by one, and the message count is the size of the generated
        // list.
        var artikelListe = SeedData.GenerateArtikel(ArtikelAnzahl);
        foreach (var artikel in artikelListe)
        {
            await _artikelService.CreateAsync(artikel, ct);
        }

        return AppText.Format("Dev_Seed_ArtikelHinzugefuegt", artikelListe.Count);
    }

    private async Task<string> SeedRechnungenTeilAsync(CancellationToken ct)
    {
        // Customers come from the list prepared for documents and articles from the full list; an
        // empty result in either one aborts the step with a localized message.
        var artikelDb = (await _artikelService.GetAllAsync(ct)).ToList();
        var kundenDb = (await _kundenService.GetAllFuerBelegeAsync(ct)).ToList();

        if (kundenDb.Count == 0 || artikelDb.Count == 0)
        {
            throw new InvalidOperationException(AppText.Get("Dev_Seed_RechnungenBrauchenStammdaten"));
        }

        // If there are no active accounts, this step first adds them, so the payment part below
        // has a target account.
        if ((await _kontoService.GetAllActiveAsync(ct)).Count == 0)
        {
            await SeedKontenTeilAsync(ct);
        }

        var konten = await _kontoService.GetAllActiveAsync(ct);
        // Payments go to the first active account in the order the service returns them; if there
        // is none, no payments are recorded.
        var zielKonto = konten.FirstOrDefault();

        var daten = await _eigeneDatenStorage.LoadAsync();
        var istKleinunternehmer = daten.IstKleinunternehmer;
        // Small-business mode changes the invoice type and, further below, forces each position's
        // tax rate to SteuerKategorie.Ohne.
        var steuerModus = istKleinunternehmer ? Rechnungstyp.Kleinunternehmer : Rechnungstyp.Regelbesteuerung;

        // Fester en-Faker für Auswahl, Datumswerte, Mengen und Referenzen.
        var faker = new Bogus.Faker("en");

        var factory = new PositionFactoryService();
        // Only the year of today is used here: invoice dates are drawn between the first day of
        // the current year and today.
        var heute = DateOnly.FromDateTime(DateTime.Today);
        var jahrAnfang = new DateTime(heute.Year, 1, 1);

        var erstellteRechnungen = new List<Rechnung>(RechnungenAnzahl);

        // Rechnungen werden einzeln über den Service angelegt.
        for (var i = 0; i < RechnungenAnzahl; i++)
        {
            var kunde = faker.PickRandom(kundenDb);
            var datum = DateOnly.FromDateTime(faker.Date.Between(jahrAnfang, DateTime.Today));
            // The payment term is 7 to 30 days, and Bogus includes both bounds. The due date is
            // the invoice date plus this term, so an invoice on day 10 with term 14 is due on day
            // 24.
            var zahlungsziel = faker.Random.Int(7, 30);

            // Customer name, VAT id, contact name and fresh address copies are stored on the
            // invoice, and the company's tax note, tax number and VAT id are stored as snapshots.
            // Random.Replace turns each '#' of the reference template into a random digit.
            var rechnung = new Rechnung
            {
                Datum = datum,
                Faelligkeitsdatum = datum.AddDays(zahlungsziel),
                Zahlungsziel = zahlungsziel,
                KundeId = kunde.Id,
                Kundenname = kunde.Name,
                KundenUstId = kunde.Steuerangaben?.UstId,
                AnsprechpartnerVorname = kunde.Ansprechpartner?.Vorname,
                AnsprechpartnerNachname = kunde.Ansprechpartner?.Nachname,
                Rechnungsadresse = CopyAdresse(kunde.Postadresse),
                Lieferadresse = CopyAdresse(kunde.Lieferadresse),
                Waehrung = "EUR",
                Notiz = "Demo-Rechnung",
                Referenz = faker.Random.Replace("A####"),
                Rechnungstyp = steuerModus,
                SteuerModusZumZeitpunkt = steuerModus,
                SteuerhinweisSnapshot = daten.Steuerhinweis,
                SteuernummerSnapshot = daten.Steuerangaben?.Steuernummer,
                UstIdSnapshot = daten.Steuerangaben?.UstId,
                Positionen = new List<Position>()
            };

            // One to five positions per invoice. Each uses an article picked by an index from 0 to
            // Count - 1, both bounds included.
            var positionenAnzahl = faker.Random.Int(1, 5);

            for (var p = 0; p < positionenAnzahl; p++)
            {
                var artikel = artikelDb[faker.Random.Int(0, artikelDb.Count - 1)];
                var position = factory.Artikel2Position(artikel);

                // A quantity of 1 to 10 and a zero discount overwrite whatever the factory set.
                position.Menge = faker.Random.Int(1, 10);
                position.RabattProzent = 0;

                if (istKleinunternehmer)
                {
                    position.Steuersatz = SteuerKategorie.Ohne;
                }

                // Only the values the factory copied from the article stay on the position; the
                // article navigation is cleared before the invoice goes to the service.
                position.Artikel = null;

                rechnung.Positionen.Add(position);
            }

            // Invoices are created one at a time and kept in creation order; the payment loop
            // reads Id and Brutto from these same objects after CreateAsync.
            await _rechnungService.CreateAsync(rechnung, ct);
            erstellteRechnungen.Add(rechnung);
        }

        // Die Hälfte der Rechnungen wird vollständig durch eine auf dem Konto erfasste Zahlung ausgeglichen.
        if (zielKonto is not null)
        {
            // With 280 invoices this is Math.Round(280 × 0.5) = 140. Math.Round uses banker's
            // rounding by default, so an odd count such as 5 would give Round(2.5) = 2.
            var bezahltAnzahl = (int)Math.Round(erstellteRechnungen.Count * BezahltAnteil);

            // Takes the first invoices in creation order, which are not the oldest because the
            // dates are random. Invoices with a gross amount of zero or less are skipped but still
            // count toward the 140.
            foreach (var rechnung in erstellteRechnungen.Take(bezahltAnzahl))
            {
                if (rechnung.Brutto.Cents <= 0)
                {
                    continue;
                }

                // The payment equals the full gross amount, is dated between the invoice date and
                // today, and reuses the invoice's reference.
                var zahlung = new Zahlung
                {
                    Betrag = rechnung.Brutto,
                    Datum = DateOnly.FromDateTime(faker.Date.Between(rechnung.Datum.ToDateTime(TimeOnly.MinValue), DateTime.Today)),
                    Zahlungsart = Zahlungsart.Ueberweisung,
                    Absender = rechnung.Kundenname,
                    Referenz = rechnung.Referenz,
                    Notiz = "Demo-Zahlung (voller Ausgleich)",
                    KontoId = zielKonto.Id
                };

                await _rechnungService.AddZahlungAsync(rechnung.Id, zahlung, ct);
            }
        }

        return AppText.Format("Dev_Seed_RechnungenHinzugefuegt", erstellteRechnungen.Count);
    }

    // --- Marketing-Demo -------------------------------------------------------------------------------------------

    // Feste Schaudaten für den Marketing-Seed: deutsche Kunden (Name, Adresse, USt-IdNr. und Ansprechpartner)
    // und kleine Artikel mit sauberen Preisen.
    private static readonly (string Name, string Strasse, string Hausnummer, string Plz, string Ort, string UstId, string Ansprechpartner, (string Nachname, string Email))[] MarketingKunden =
    [
        ("Anna Beispiel", "Beispielstraße", "12", "60311", "Frankfurt am Main", "DE987654321", "Anna", ("Beispiel", "anna.beispiel@example.com")),
        ("Bäckerei Sonnenschein", "Marktplatz", "3", "55116", "Mainz", "DE234567891", "Klaus", ("Sonnenschein", "klaus.sonnenschein@example.com")),
        ("Hausverwaltung Rhein-Main GmbH", "Kaiserstraße", "45", "60329", "Frankfurt am Main", "DE345678912", "Petra", ("Wagner", "p.wagner@example.com")),
        ("Praxis Dr. Bergmann", "Wilhelmstraße", "18", "65183", "Wiesbaden", "DE456789123", "Julia", ("Bergmann", "praxis.bergmann@example.com"))
    ];

    /// <summary>
    /// Article numbers A1001 to A1004 are looked up by SeedMarketingRechnungenAsync; the prices are
    /// net decimals converted to Money when the articles are created.
    /// </summary>
    private static readonly (string Nummer, string Bezeichnung, string Einheit, decimal PreisNetto)[] MarketingArtikel =
    [
        ("A1001", "Arbeitsstunde (1 Std.)", "Std.", 65.00m),
        ("A1002", "Material (Stück)", "Stk.", 12.50m),
        ("A1003", "Anfahrt (km)", "km", 0.80m),
        ("A1004", "Farbanstrich (m²)", "m²", 24.00m)
    ];

    // Firmendaten für den Mandantenkopf (Vorzeigebeispiel eines kleinen Handwerksbetriebs).
    private async Task SeedMarketingFirmendatenAsync(CancellationToken ct)
    {
        // Replaces the stored company profile as a whole: regular taxation, a 2 % discount within
        // 14 days, a 14-day default term and German UI language. Adresse, Bankverbindung and
        // Steuerangaben use nested initializers, which set properties on the objects the
        // EigeneDaten instance already holds instead of assigning new ones.
        var daten = new EigeneDaten
        {
            Name = "Mustermann Haustechnik",
            Slogen = "Sanitär · Heizung · Klima",
            Telefon = "069 12345678",
            Email = "info@mustermann-haustechnik.example",
            Webseite = "www.mustermann-haustechnik.example",
            Adresse =
            {
                Strasse = "Werkstattstraße",
                Hausnummer = "7",
                Plz = "60313",
                Ort = "Frankfurt am Main",
                Land = "Deutschland"
            },
            IstKleinunternehmer = false,
            Steuerhinweis = null,
            StandardSkontoProzent = 2m,
            StandardSkontoTage = 14,
            StandardZahlungsziel = 14,
            Bankverbindung =
            {
                Iban = "DE02 1203 0000 0000 2020 51",
                Bic = "BYLADEM1001",
                Kontoinhaber = "Max Mustermann",
                Bank = "Deutsche Kreditbank Berlin"
            },
            Steuerangaben =
            {
                Steuernummer = "012/345/67890",
                UstId = "DE123456789"
            },
            FloskelDanke = "Vielen Dank für Ihren Auftrag.",
            FloskelRechnung = "Bitte überweisen Sie den Rechnungsbetrag innerhalb von 14 Tagen.",
            UiSprache = "de"
        };

        await _eigeneDatenStorage.SaveAsync(daten);
    }

    private async Task SeedMarketingKundenAsync(CancellationToken ct)
    {
        // Each customer gets the next number from a KundenNummerService on the shared context,
        // requested right before that customer is saved.
        var nummernService = new KundenNummerService(_db);

        foreach (var eintrag in MarketingKunden)
        {
            // The eighth tuple element is an unnamed nested tuple, so the contact's surname and
            // e-mail are read through Item8.
            var kontakt = new Kontakt
            {
                Vorname = eintrag.Ansprechpartner,
                Nachname = eintrag.Item8.Nachname,
                Email = eintrag.Item8.Email,
                Telefon = "069 12345678",
                Rolle = "Ansprechpartner"
            };

            // The single contact is both the only entry in Kontakte and the primary contact;
            // AnsprechpartnerId takes the contact's Id as it stands before saving.
            var kunde = new Kunde
            {
                Kundennummer = await nummernService.GetNextKundenNummerAsync(),
                Name = eintrag.Name,
                Postadresse = new Adresse
                {
                    Strasse = eintrag.Strasse,
                    Hausnummer = eintrag.Hausnummer,
                    Plz = eintrag.Plz,
                    Ort = eintrag.Ort,
                    Land = "Deutschland"
                },
                Steuerangaben = new Steuerangaben { UstId = eintrag.UstId, Steuernummer = "012/345/67890" },
                Kontaktangaben = new Kontaktangaben
                {
                    Telefon = "069 12345678",
                    Email = eintrag.Item8.Email,
                    Webseite = "www.example.com"
                },
                Kontakte = [kontakt],
                Ansprechpartner = kontakt,
                AnsprechpartnerId = kontakt.Id
            };

            await _kundenService.SaveCustomerAsync(kunde, ct);
        }
    }

    private async Task SeedMarketingArtikelAsync(CancellationToken ct)
    {
        foreach (var eintrag in MarketingArtikel)
        {
            // Each static row becomes a listed article in the standard tax category with an empty
            // description.
            var artikel = new Artikel
            {
                Nummer = eintrag.Nummer,
                Bezeichnung = eintrag.Bezeichnung,
                Beschreibung = string.Empty,
                Einheit = eintrag.Einheit,
                Standardpreis = Money.FromDecimal(eintrag.PreisNetto),
                Kategorie = SteuerKategorie.Standard,
                IstGelistet = true
            };

            await _artikelService.CreateAsync(artikel, ct);
        }
    }

    private async Task SeedMarketingRechnungenAsync(CancellationToken ct)
    {
        // Unlike the random invoice step, no accounts are added here; without an active account
        // the paid example receives no payment.
        var kunden = (await _kundenService.GetAllFuerBelegeAsync(ct)).ToList();
        var artikel = (await _artikelService.GetAllAsync(ct)).ToList();

        if (kunden.Count == 0 || artikel.Count == 0)
        {
            throw new InvalidOperationException(AppText.Get("Dev_Seed_RechnungenBrauchenStammdaten"));
        }

        var daten = await _eigeneDatenStorage.LoadAsync();
        var konten = await _kontoService.GetAllActiveAsync(ct);
        var zielKonto = konten.FirstOrDefault();

        var heute = DateOnly.FromDateTime(DateTime.Today);

        var rechnungen = new List<Rechnung>(4);

        // Each invoice has a 14-day term. The draft is dated today and due in 14 days, the overdue
        // one is dated 20 days ago and was due 6 days ago, the open one is dated 3 days ago and is
        // due in 11 days, and the paid one is dated 40 days ago and was due 26 days ago.
        var entwurf = NeueMarketingRechnung(daten, FindeKunde("Anna Beispiel", kunden), heute, 14, "Projekt Badsanierung", RechnungsStatus.Entwurf);
        MarketingPositionHinzufuegen(entwurf, FindeArtikel("A1001", artikel), 6);
        MarketingPositionHinzufuegen(entwurf, FindeArtikel("A1002", artikel), 3);
        await _rechnungService.CreateAsync(entwurf, ct);
        rechnungen.Add(entwurf);

        // Its status stays Offen; only its past due date sets it apart from the next invoice.
        var ueberfaellig = NeueMarketingRechnung(daten, FindeKunde("Hausverwaltung Rhein-Main GmbH", kunden), heute.AddDays(-20), 14, "Objekt Kaiserstraße 45", RechnungsStatus.Offen);
        MarketingPositionHinzufuegen(ueberfaellig, FindeArtikel("A1001", artikel), 12);
        MarketingPositionHinzufuegen(ueberfaellig, FindeArtikel("A1003", artikel), 20);
        await _rechnungService.CreateAsync(ueberfaellig, ct);
        rechnungen.Add(ueberfaellig);

        var offen = NeueMarketingRechnung(daten, FindeKunde("Bäckerei Sonnenschein", kunden), heute.AddDays(-3), 14, "Heizungswartung", RechnungsStatus.Offen);
        MarketingPositionHinzufuegen(offen, FindeArtikel("A1001", artikel), 4);
        MarketingPositionHinzufuegen(offen, FindeArtikel("A1004", artikel), 25);
        await _rechnungService.CreateAsync(offen, ct);
        rechnungen.Add(offen);

        // Created as Offen and settled by the payment below, rather than being given a paid status
        // directly.
        var bezahlt = NeueMarketingRechnung(daten, FindeKunde("Praxis Dr. Bergmann", kunden), heute.AddDays(-40), 14, "Sanitärinstallation", RechnungsStatus.Offen);
        MarketingPositionHinzufuegen(bezahlt, FindeArtikel("A1001", artikel), 8);
        MarketingPositionHinzufuegen(bezahlt, FindeArtikel("A1002", artikel), 6);
        await _rechnungService.CreateAsync(bezahlt, ct);
        rechnungen.Add(bezahlt);

        // Eine vollständige Zahlung auf dem Konto, damit eine Rechnung ausdrücklich bezahlt ist.
        if (zielKonto is not null)
        {
            // The payment covers the full gross amount and is dated 9 days after the invoice date,
            // which is 31 days ago. It references the invoice number read from the object after
            // CreateAsync.
            await _rechnungService.AddZahlungAsync(
                bezahlt.Id,
                new Zahlung
                {
                    Betrag = bezahlt.Brutto,
                    Datum = bezahlt.Datum.AddDays(9),
                    Zahlungsart = Zahlungsart.Ueberweisung,
                    Absender = bezahlt.Kundenname,
                    Referenz = bezahlt.Rechnungsnummer,
                    Notiz = "Zahlungseingang (vollständig ausgeglichen)",
                    KontoId = zielKonto.Id
                },
                ct);
        }
    }

    // Erzeugt eine einzelne Demo-Rechnung mit Datum, Ziel, Bankverbindung, Steuerangaben und Floskeln
    // auf Basis der aktuellen Firmendaten. Bewusst kein Bogus: deterministische kleine Werte statt Zufall.
    private static Rechnung NeueMarketingRechnung(
        EigeneDaten daten,
        Kunde kunde,
        DateOnly datum,
        int zahlungsziel,
        string referenz,
        RechnungsStatus status)
    {
        // The tax mode follows the current company data by the same rule as the random invoice
        // step; unlike that step, this method also sets IsKleinunternehmer and the given status.
        var steuerModus = daten.IstKleinunternehmer ? Rechnungstyp.Kleinunternehmer : Rechnungstyp.Regelbesteuerung;

        return new Rechnung
        {
            Datum = datum,
            Zahlungsziel = zahlungsziel,
            Faelligkeitsdatum = datum.AddDays(zahlungsziel),
            KundeId = kunde.Id,
            Kundenname = kunde.Name,
            KundenUstId = kunde.Steuerangaben?.UstId,
            AnsprechpartnerVorname = kunde.Ansprechpartner?.Vorname,
            AnsprechpartnerNachname = kunde.Ansprechpartner?.Nachname,
            Rechnungsadresse = CopyAdresse(kunde.Postadresse),
            Lieferadresse = CopyAdresse(kunde.Lieferadresse),
            Bankverbindung = CopyBankverbindung(daten.Bankverbindung),
            Waehrung = "EUR",
            Referenz = referenz,
            Rechnungstyp = steuerModus,
            SteuerModusZumZeitpunkt = steuerModus,
            IsKleinunternehmer = daten.IstKleinunternehmer,
            SteuerhinweisSnapshot = daten.Steuerhinweis,
            SteuernummerSnapshot = daten.Steuerangaben?.Steuernummer,
            UstIdSnapshot = daten.Steuerangaben?.UstId,
            FloskelDanke = daten.FloskelDanke,
            FloskelRechnung = daten.FloskelRechnung,
            Status = status,
            Positionen = new List<Position>()
        };
    }

    private static void MarketingPositionHinzufuegen(Rechnung rechnung, Artikel artikel, int menge)
    {
        // A new factory is used for each position. After conversion the quantity is set, the
        // discount is cleared and the article navigation is removed; unlike the random step, the
        // tax rate is not forced to Ohne here.
        var position = new PositionFactoryService().Artikel2Position(artikel);
        position.Menge = menge;
        position.RabattProzent = 0;
        position.Artikel = null;

        rechnung.Positionen.Add(position);
    }

    private static Bankverbindung CopyBankverbindung(Bankverbindung quelle)
    {
        // Never returns null: a null source or null fields become empty strings, so each invoice
        // gets its own bank-details object.
        return new Bankverbindung
        {
            Iban = quelle?.Iban ?? string.Empty,
            Bic = quelle?.Bic ?? string.Empty,
            Kontoinhaber = quelle?.Kontoinhaber ?? string.Empty,
            Bank = quelle?.Bank ?? string.Empty
        };
    }

    private async Task ResetDatabaseAsync(CancellationToken ct)
    {
        // Zuerst den Rechnungsjahreszähler zurücksetzen und die Ansprechpartner-Verweise der Kunden lösen,
        // bevor die Datensätze entfernt werden.
        _db.EigeneDaten.RechnungsJahr = null;

        // Enumerating the DbSet loads every customer. Clearing both the navigation and the foreign
        // key, then saving once, removes the customer-to-contact link before contacts and
        // customers are deleted.
        foreach (var kunde in _db.Kunden)
        {
            kunde.Ansprechpartner = null;
            kunde.AnsprechpartnerId = null;
        }

        await _db.SaveChangesAsync(ct);

        // Reihenfolge beachtet die Fremdschlüsselbeziehungen:
        _db.Positionen.RemoveRange(_db.Positionen);
        // Dependent rows such as positions, payment allocations and dunnings are marked before
        // payments and invoices, and contacts before customers; all removals are sent by the
        // single SaveChangesAsync below.
        _db.ZahlungsZuordnungen.RemoveRange(_db.ZahlungsZuordnungen);
        _db.Mahnungen.RemoveRange(_db.Mahnungen);
        _db.Zahlungen.RemoveRange(_db.Zahlungen);
        _db.RechnungsNummern.RemoveRange(_db.RechnungsNummern);
        _db.NummernReservierungen.RemoveRange(_db.NummernReservierungen);
        _db.Rechnungen.RemoveRange(_db.Rechnungen);
        _db.Kontakte.RemoveRange(_db.Kontakte);
        _db.Kunden.RemoveRange(_db.Kunden);
        _db.Artikel.RemoveRange(_db.Artikel);
        _db.Konten.RemoveRange(_db.Konten);

        await _db.SaveChangesAsync(ct);
    }

    private static Adresse? CopyAdresse(Adresse quelle)
    {
        // Returns null for a missing address and otherwise a new Adresse with the copied fields,
        // so an invoice and its customer do not share one address instance.
        if (quelle is null)
        {
            return null;
        }

        return new Adresse
        {
            Strasse = quelle.Strasse,
            Hausnummer = quelle.Hausnummer,
            Plz = quelle.Plz,
            Ort = quelle.Ort,
            Land = quelle.Land
        };
    }

    /// <summary>
    /// First throws InvalidOperationException when no customer has exactly this name, and
    /// RunStepAsync then aborts the invoice step; the names must match the MarketingKunden table.
    /// </summary>
    private static Kunde FindeKunde(string name, List<Kunde> kunden)
        => kunden.First(k => k.Name == name);

    /// <summary>
    /// The article number comparison is exact and case-sensitive; a number that is missing from the
    /// list makes First throw and aborts the step in the same way.
    /// </summary>
    private static Artikel FindeArtikel(string nummer, List<Artikel> artikel)
        => artikel.First(b => b.Nummer == nummer);
}
