using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Data;
using PersonalRechnung.Models;
using PersonalRechnung.Services;
using PersonalRechnung.Services.Features;

namespace PersonalRechnung.Tests;

/// <summary>
/// The data folder is set through a process-wide environment variable, so these tests run alone and
/// not alongside other collections.
/// </summary>
[CollectionDefinition(nameof(ServicesTests), DisableParallelization = true)]
public class ServicesTestsCollection { }

/// <summary>Domain services on a fresh SQLite file in a temporary data folder, wired as App.cs wires them.</summary>
[Collection(nameof(ServicesTests))]
public sealed class ServicesTests : IDisposable
{
    private readonly string _ordner = Path.Combine(Path.GetTempPath(), "pr-services-" + Guid.NewGuid().ToString("N"));
    private readonly string? _vorher = Environment.GetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar);
    private readonly ServiceProvider _sp;
    /// <summary>
    /// Fixed once per run; every invoice, due and payment date in these tests is this day.
    /// </summary>
    private static readonly DateOnly Heute = DateOnly.FromDateTime(DateTime.Today);

    public ServicesTests()
    {
        Directory.CreateDirectory(_ordner);
        Environment.SetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar, _ordner);

        // App.ConfigureServices, wie der Start es aufruft.
        _sp = (ServiceProvider)typeof(App).GetMethod("ConfigureServices", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;

        using var db = Db();
        db.Database.EnsureCreated();
    }

    public void Dispose()
    {
        _sp.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable(AppStoragePaths.DataDirectoryEnvVar, _vorher);
        Directory.Delete(_ordner, recursive: true);
    }

    private T Get<T>() where T : notnull => _sp.GetRequiredService<T>();
    private RechnungDbContext Db() => Get<RechnungDbContext>();

    private async Task<Kunde> KundeAsync(string name, string ort = "Berlin") =>
        await Get<IKundenService>().CreateAsync(new Kunde
        {
            Name = name,
            Kundennummer = await Get<IKundenService>().GetNextKundennummerAsync(),
            Postadresse = new Adresse { Strasse = "Hauptstr.", Hausnummer = "1", Plz = "10115", Ort = ort }
        });

    private static Position Pos(string bezeichnung, int menge, decimal preis, Guid? artikelId = null) => new()
    {
        Bezeichnung = bezeichnung, Menge = menge, Einheit = "Stk", EinzelNetto = Money.FromDecimal(preis),
        Steuersatz = SteuerKategorie.Normal, ArtikelId = artikelId
    };

    /// <summary>Draft through CreateAsync, then finalised as the invoice editor does (status set, UpdateAsync).</summary>
    private async Task<Rechnung> FesteRechnungAsync(Kunde kunde, params Position[] positionen)
    {
        var rechnung = new Rechnung
        {
            KundeId = kunde.Id, Kundenname = kunde.Name, Datum = Heute, Faelligkeitsdatum = Heute,
            Status = RechnungsStatus.Entwurf, Rechnungstyp = Rechnungstyp.Regelbesteuerung,
            SteuerModusZumZeitpunkt = Rechnungstyp.Regelbesteuerung, Positionen = positionen.ToList()
        };
        await Get<IRechnungService>().CreateAsync(rechnung);
        // Reloaded so the status change goes to the stored instance, just as the editor finalises
        // a draft it has loaded.
        var entwurf = (await Get<IRechnungService>().GetByIdAsync(rechnung.Id))!;
        entwurf.Status = RechnungsStatus.Offen;
        return await Get<IRechnungService>().UpdateAsync(entwurf);
    }

    private async Task<Konto> KontoAsync() =>
        await Get<IKontoService>().CreateAsync(new Konto { Bezeichnung = "Girokonto", KontoTyp = KontoTyp.Bank });

    private Task<Zahlung> ZahleAsync(Rechnung r, Konto konto, Money betrag) =>
        Get<IRechnungService>().CreatePaymentWithAssignmentsAsync(new ZahlungVerteilenRequest
        {
            KontoId = konto.Id, Betrag = betrag, Datum = Heute, Zahlungsart = Zahlungsart.Ueberweisung,
            Absender = r.Kundenname, Zuordnungen = [new ZahlungsZuordnungsAnfrage { RechnungId = r.Id, Betrag = betrag }]
        });

    [Fact]
    public async Task Draft_with_two_positions_is_numbered_then_finalised_with_frozen_totals()
    {
        var kunde = await KundeAsync("Alpha GmbH");
        var entwurf = new Rechnung
        {
            KundeId = kunde.Id, Kundenname = kunde.Name, Datum = Heute, Status = RechnungsStatus.Entwurf,
            Rechnungstyp = Rechnungstyp.Regelbesteuerung, SteuerModusZumZeitpunkt = Rechnungstyp.Regelbesteuerung,
            Positionen = [Pos("Beratung", 2, 100m), Pos("Fahrt", 1, 50m)]
        };
        await Get<IRechnungService>().CreateAsync(entwurf);

        var gespeichert = (await Get<IRechnungService>().GetByIdAsync(entwurf.Id))!;
        // The first invoice numbered in a fresh database gets sequence 1 in the current year.
        Assert.Equal($"R-{DateTime.Now.Year}-1", gespeichert.Rechnungsnummer);
        Assert.Equal(RechnungsStatus.Entwurf, gespeichert.Status);
        // A draft carries no frozen totals; they are set only when it is finalised.
        Assert.True(gespeichert.SummeBrutto.IsZero);

        gespeichert.Status = RechnungsStatus.Offen;
        await Get<IRechnungService>().UpdateAsync(gespeichert);

        var fest = (await Get<IRechnungService>().GetByIdAsync(entwurf.Id))!;
        Assert.Equal(RechnungsStatus.Offen, fest.Status);
        Assert.Equal(2, fest.Positionen.Count);
        Assert.Equal(250m, fest.SummeNetto.ToDecimal());
        // Net is 2 × 100 + 50 = 250, and gross is 250 × 1.19 = 297.50.
        Assert.Equal(297.50m, fest.SummeBrutto.ToDecimal());
        Assert.NotNull(fest.SteuerAufschluesselungJson);
        // A finalised invoice is no longer editable.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Get<IRechnungService>().UpdateAsync(fest));
    }

    [Fact]
    public async Task Paged_search_filters_and_orders_descending()
    {
        var a = await KundeAsync("Müller Bau");
        var b = await KundeAsync("Müller Holz");
        var c = await KundeAsync("Schmidt");
        await FesteRechnungAsync(a, Pos("X", 1, 10m));
        await FesteRechnungAsync(b, Pos("X", 1, 10m));
        await FesteRechnungAsync(c, Pos("X", 1, 10m));

        // Lower-case search text still finds both "Müller" names, so matching ignores case.
        // Sorting descending by name puts Holz before Bau.
        var kunden = await Get<IKundenService>().GetPagedAsync(new QueryOptions
            { SearchText = "müller", SortBy = "name", SortDesc = true, PageNumber = 1, PageSize = 10 });
        Assert.Equal(2, kunden.TotalCount);
        Assert.Equal(new[] { "Müller Holz", "Müller Bau" }, kunden.Items.Select(k => k.Name));

        var rechnungen = await Get<IRechnungService>().GetPagedAsync(new QueryOptions
            { SearchText = "Müller", SortBy = "rechnungsnummer", SortDesc = true, PageNumber = 1, PageSize = 1 });
        Assert.Equal(2, rechnungen.TotalCount);
        Assert.Equal("Müller Holz", Assert.Single(rechnungen.Items).Kundenname);
    }

    [Fact]
    public async Task Payment_with_assignment_marks_invoice_paid()
    {
        var rechnung = await FesteRechnungAsync(await KundeAsync("Beta AG"), Pos("Wartung", 1, 100m));
        // Paying exactly the gross amount is what settles the invoice.
        await ZahleAsync(rechnung, await KontoAsync(), rechnung.SummeBrutto);

        var bezahlt = (await Get<IRechnungService>().GetByIdAsync(rechnung.Id))!;
        Assert.Equal(RechnungsStatus.Bezahlt, bezahlt.Status);
        Assert.Equal(rechnung.SummeBrutto, bezahlt.SummeBezahlt);
        Assert.Contains(await Get<IRechnungService>().GetBezahltRechnungenAsync(), r => r.Id == rechnung.Id);
    }

    [Fact]
    public async Task Dunning_run_reminds_the_overdue_invoice_but_not_the_paid_one()
    {
        var kunde = await KundeAsync("Gamma KG");
        var offen = await FesteRechnungAsync(kunde, Pos("Lieferung", 3, 40m));
        var bezahlt = await FesteRechnungAsync(kunde, Pos("Lieferung", 1, 40m));
        await ZahleAsync(bezahlt, await KontoAsync(), bezahlt.SummeBrutto);

        // Both invoices fell due today. Sixty days on, only the unpaid one is overdue, and it gets
        // the first stage.
        var mahnungen = await Get<IMahnService>().CreateDueMahnungenAsync(Heute.AddDays(60));

        var mahnung = Assert.Single(mahnungen);
        Assert.Equal(offen.Id, mahnung.RechnungId);
        Assert.Equal(Mahnstufe.Zahlungserinnerung, mahnung.Stufe);
        using var db = Db();
        // The run stores exactly the one reminder it returns.
        Assert.Equal(1, await db.Mahnungen.CountAsync());
    }

    [Fact]
    public async Task Master_data_plan_from_invoices_without_customer_creates_and_links_the_customer()
    {
        // Invoices from before master data existed: a name, no customer row. The schema's foreign key
        // would refuse KundeId = Guid.Empty, so they are written with the check off.
        using (var db = Db())
        {
            await db.Database.OpenConnectionAsync();
            await db.Database.ExecuteSqlRawAsync("PRAGMA foreign_keys = OFF");
            foreach (var name in new[] { "Bäckerei Huber", "Baeckerei Huber" })
            {
                var r = new Rechnung
                {
                    Rechnungsnummer = "ALT-" + name, Kundenname = name, Datum = Heute, Status = RechnungsStatus.Offen,
                    Rechnungsadresse = new Adresse { Plz = "80331", Ort = "München" }, Positionen = [Pos("Brötchen", 10, 1m)]
                };
                (r.SummeNetto, r.SummeSteuer, r.SummeBrutto) = (r.Netto, r.Steuer, r.Brutto);
                r.SteuerAufschluesselungJson = Steueraufschluesselung.Serialisiere(Steueraufschluesselung.Berechne(r));
                db.Rechnungen.Add(r);
            }
            await db.SaveChangesAsync();
        }

        var uebernahme = Get<StammdatenUebernahmeService>();
        var plan = await uebernahme.ErstellePlanAsync();
        // The two spellings differ only by umlaut transliteration and form one duplicate
        // suggestion with both invoices as sources. The shared position gives a single article
        // suggestion.
        var vorschlag = Assert.Single(plan.Kunden);
        Assert.True(vorschlag.IstDublette);
        Assert.Equal(2, vorschlag.Quellen.Count);
        Assert.Single(plan.Artikel);

        var kunde = await uebernahme.KundeAnlegenAsync(vorschlag.Quellen, vorschlag.Name);
        Assert.Equal(2, await Get<IKundenService>().AnzahlRechnungenAsync(kunde.Id));
        // Once linked, the invoices no longer count as having no customer.
        Assert.Empty((await uebernahme.ErstellePlanAsync()).Kunden);
    }

    [Fact]
    public async Task Merging_duplicate_customers_repoints_their_invoices()
    {
        var a = await KundeAsync("Delta GmbH");
        // Names that differ only in case are proposed as duplicates.
        var b = await KundeAsync("DELTA GmbH");
        await FesteRechnungAsync(a, Pos("X", 1, 10m));
        await FesteRechnungAsync(b, Pos("X", 1, 10m));

        var dubletten = Get<StammdublettenService>();
        var vorschlag = Assert.Single((await dubletten.ErstellePlanAsync()).Kunden);
        var master = await dubletten.KundenZusammenfuehrenAsync(vorschlag);

        Assert.Equal(2, await Get<IKundenService>().AnzahlRechnungenAsync(master.Id));
        using var db = Db();
        // The merge keeps one customer row and moves both invoices to it.
        Assert.Equal(1, await db.Kunden.CountAsync());
    }

    [Fact]
    public async Task Customer_with_invoices_and_article_in_positions_are_not_deletable()
    {
        var artikel = await Get<IArtikelService>().CreateAsync(new Artikel
            { Nummer = await Get<IArtikelService>().GetNextArtikelnummerAsync(), Bezeichnung = "Schraube", Einheit = "Stk" });
        var kunde = await KundeAsync("Epsilon");
        await FesteRechnungAsync(kunde, Pos("Schraube", 5, 1m, artikel.Id));

        // The lists refuse deletion on these counts.
        Assert.Equal(1, await Get<IKundenService>().AnzahlRechnungenAsync(kunde.Id));
        Assert.Equal(1, await Get<IArtikelService>().AnzahlPositionenAsync(artikel.Id));
        // Behind them the database refuses the article as well.
        await Assert.ThrowsAsync<DbUpdateException>(() => Get<IArtikelService>().DeleteAsync(artikel.Id));
    }
}
