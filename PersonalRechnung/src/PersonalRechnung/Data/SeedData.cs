/*
 * Generates starting and test data. It derives default accounts from the company's own data and
 * uses the Bogus library to produce random articles, customers and money amounts. Each generator
 * builds fresh objects with new Guids and returns them in a list. Nothing here persists them, so
 * the caller decides what to save. Customer numbers can come from a caller-supplied generator
 * instead of random values.
 */
using System;
using System.Collections.Generic;
using Bogus;
using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Core.Models.ValueObjects;

namespace PersonalRechnung.Data;

public static class SeedData
{
    /// <summary>
    /// Returns two accounts. The first is a giro account built from the stored bank details when an
    /// IBAN exists, otherwise a plain default account. The second is always a cash account. Only
    /// the first is the default for incoming payments.
    /// </summary>
    public static List<Konto> GenerateKontenFromEigeneDaten(EigeneDaten eigeneDaten)
    {
        var konten = new List<Konto>();
        
        // Create a standard bank account from EigeneDaten if exists
        if (eigeneDaten?.Bankverbindung != null && !string.IsNullOrWhiteSpace(eigeneDaten.Bankverbindung.Iban))
        {
            // A company name "X" gives the label "X - Standardkonto", and a blank name gives just
            // "Standardkonto".
            konten.Add(new Konto
            {
                Id = Guid.NewGuid(),
                Bezeichnung = string.IsNullOrWhiteSpace(eigeneDaten.Name) ? "Standardkonto" : $"{eigeneDaten.Name} - Standardkonto",
                KontoTyp = KontoTyp.Girokonto,
                Bankverbindung = new Bankverbindung
                {
                    Iban = eigeneDaten.Bankverbindung.Iban,
                    Bic = eigeneDaten.Bankverbindung.Bic,
                    Kontoinhaber = eigeneDaten.Bankverbindung.Kontoinhaber,
                    Bank = eigeneDaten.Bankverbindung.Bank
                },
                IstAktiv = true,
                IstStandardFuerEingang = true
            });
        }
        
        // Add a default account if none exist
        if (konten.Count == 0)
        {
            // Reached only when no IBAN was found, since the block above adds at most one account.
            konten.Add(new Konto
            {
                Id = Guid.NewGuid(),
                Bezeichnung = "Standardkonto",
                KontoTyp = KontoTyp.Sonstige,
                IstAktiv = true,
                IstStandardFuerEingang = true
            });
        }
        
        // Add cash account for physical cash transactions
        konten.Add(new Konto
        {
            Id = Guid.NewGuid(),
            Bezeichnung = "Kasse",
            KontoTyp = KontoTyp.Bar,
            IstAktiv = true,
            IstStandardFuerEingang = false
        });
        
        return konten;
    }

    /// <summary>
    /// Builds a new Faker on each call. Random.Int includes both bounds, so the defaults give whole
    /// numbers from 10 to 50000, which are passed unchanged to the Money constructor.
    /// </summary>
    public static Money GenerateMoney(int min = 10, int max = 50000)
    {
        return new Money(new Faker("en").Random.Int(min, max));
    }

    public static List<Artikel> GenerateArtikel(int count)
    {
        // IndexFaker counts from zero per Faker instance and is formatted as five hex digits, so
        // the 27th article is A0001A. Because the Faker is rebuilt each call, numbering restarts
        // at A00000 on every call.
        var artikelFaker = new Faker<Artikel>()
            .RuleFor(a => a.Id, f => Guid.NewGuid())
            .RuleFor(a => a.Nummer, (f, a) => "A" + f.IndexFaker.ToString("X5"))
            .RuleFor(a => a.Bezeichnung, f => f.Commerce.ProductName())
            .RuleFor(a => a.Einheit, f => f.PickRandom("Stück", "kg", "h", "m"))
            .RuleFor(a => a.Standardpreis, f => GenerateMoney())
            .RuleFor(a => a.Kategorie, f => f.PickRandom<SteuerKategorie>())
            .RuleFor(a => a.IstAuslaufartikel, f => f.Random.Bool())
            .RuleFor(a => a.IstNichtLieferbar, f => f.Random.Bool())
            .RuleFor(a => a.IstGelistet, f => true);

        // The discontinued and not-deliverable flags are drawn independently, so both can be true
        // at once, while every article is listed.
        return artikelFaker.Generate(count);
    }

    /// <summary>
    /// Erzeugt synthetische Seed-Kunden. Die Kundennummer liefert der optionale
    /// Generator <paramref name="nextKundennummer"/>; ohne ihn wird sie zufällig erzeugt.
    /// </summary>
    public static List<Kunde> GenerateKunden(int count, Func<string>? nextKundennummer = null)
    {
        // Each Faker describes one value object, and Generate is called per customer, so every
        // customer gets its own instances.
        var adresseFaker = new Faker<Adresse>()
            .RuleFor(a => a.Strasse, f => f.Address.StreetName())
            .RuleFor(a => a.Hausnummer, f => f.Address.BuildingNumber())
            .RuleFor(a => a.Plz, f => f.Address.ZipCode())
            .RuleFor(a => a.Ort, f => f.Address.City())
            .RuleFor(a => a.Land, f => f.Address.Country());

        // Rules run in declaration order, so the first name can depend on the picked Gender and
        // the e-mail on both names. Any Gender other than Male picks a female first name.
        var kontaktFaker = new Faker<Kontakt>()
            .RuleFor(k => k.Id, f => Guid.NewGuid())
            .RuleFor(k => k.Gender, f => f.PickRandom<Gender>())
            .RuleFor(k => k.Vorname, (f, k) => f.Name.FirstName(k.Gender == Gender.Male ? Bogus.DataSets.Name.Gender.Male : Bogus.DataSets.Name.Gender.Female))
            .RuleFor(k => k.Nachname, f => f.Name.LastName())
            .RuleFor(k => k.Email, (f, k) => f.Internet.Email(k.Vorname, k.Nachname))
            .RuleFor(k => k.Telefon, f => f.Phone.PhoneNumber())
            .RuleFor(k => k.Rolle, f => f.Name.JobTitle());

        var kontaktangabenFaker = new Faker<Kontaktangaben>()
            .RuleFor(k => k.Telefon, f => f.Phone.PhoneNumber())
            .RuleFor(k => k.Handy, f => f.Phone.PhoneNumber())
            .RuleFor(k => k.Fax, f => f.Phone.PhoneNumber())
            .RuleFor(k => k.Email, f => f.Internet.Email())
            .RuleFor(k => k.Webseite, f => f.Internet.Url());

        var bankFaker = new Faker<Bankverbindung>()
            .RuleFor(b => b.Iban, f => f.Finance.Iban())
            .RuleFor(b => b.Bic, f => f.Finance.Bic())
            .RuleFor(b => b.Kontoinhaber, f => f.Name.FullName())
            .RuleFor(b => b.Bank, f => f.Company.CompanyName());

        // English faker for the generic random values of each customer
        var defaultFaker = new Faker("en");

        // Random.Replace turns each # into a random digit, giving, for example, a tax number
        // shaped 123/456/78901.
        var steuerFaker = new Faker<Steuerangaben>()
            .RuleFor(s => s.Steuernummer, f => f.Random.Replace("###/###/#####"))
            .RuleFor(s => s.UstId, f => f.Random.Replace("DE#########"));

        var kunden = new List<Kunde>();
        for (int i = 0; i < count; i++)
        {
            // Random.Int(0, 2) includes both ends, so each customer gets one to three contacts.
            var kontakte = kontaktFaker.Generate(1 + defaultFaker.Random.Int(0, 2));
            // Postal and delivery addresses come from separate Generate calls, so they are
            // independent random addresses.
            var kunde = new Kunde
            {
                Id = Guid.NewGuid(),
                Kundennummer = nextKundennummer?.Invoke() ?? defaultFaker.Random.Replace("K###"),
                Name = defaultFaker.Company.CompanyName(),
                Steuerangaben = steuerFaker.Generate(),
                Postadresse = adresseFaker.Generate(),
                Lieferadresse = adresseFaker.Generate(),
                Kontakte = new System.Collections.ObjectModel.ObservableCollection<Kontakt>(kontakte),
                Kontaktangaben = kontaktangabenFaker.Generate()
            };
            // About one customer in three receives bank details; for the rest, Bankverbindung is
            // not assigned here.
            if (defaultFaker.Random.Double(0, 1) < 0.33)
            {
                kunde.Bankverbindung = bankFaker.Generate();
            }

            kunden.Add(kunde);
        }
        return kunden;
    }
}
