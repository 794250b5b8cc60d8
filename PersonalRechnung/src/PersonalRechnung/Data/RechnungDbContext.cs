/*
 * Maps the invoicing domain types onto an Entity Framework Core model: it exposes one set per
 * entity and, in OnModelCreating, configures keys, unique and lookup indexes, owned value types,
 * relationships with their delete rules, and conversions. Money values are stored as whole cents,
 * and a Konto's allowed payment methods are stored as one semicolon-joined string through the two
 * private helpers at the end. The EigeneDaten instance passed to the constructor drives a global
 * year filter on invoices, so the same context answers differently depending on that object's
 * RechnungsJahr.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Core.Models.ValueObjects;
using PersonalRechnung.Printing;

namespace PersonalRechnung.Data;

public sealed class RechnungDbContext : DbContext
{
    /// <summary>
    /// Shared column length for Kundennummer and Artikel.Nummer, both of which carry unique indexes
    /// below.
    /// </summary>
    private const int NummerMaxLength = 450;

    /// <summary>
    /// Kept on the instance because the Rechnung query filter reads RechnungsJahr from it each time
    /// a query runs.
    /// </summary>
    private readonly EigeneDaten _eigeneDaten;

    public EigeneDaten EigeneDaten => _eigeneDaten;

    public RechnungDbContext(DbContextOptions<RechnungDbContext> options, EigeneDaten eigeneDaten)
        : base(options)
    {
        _eigeneDaten = eigeneDaten;
    }

    public DbSet<Rechnung> Rechnungen => Set<Rechnung>();

    public DbSet<Kunde> Kunden => Set<Kunde>();

    public DbSet<NummernReservierung> NummernReservierungen => Set<NummernReservierung>();

    public DbSet<Position> Positionen => Set<Position>();

    public DbSet<Artikel> Artikel => Set<Artikel>();

    public DbSet<Kontakt> Kontakte => Set<Kontakt>();

    public DbSet<Zahlung> Zahlungen => Set<Zahlung>();

    public DbSet<Konto> Konten => Set<Konto>();

    public DbSet<ZahlungsZuordnung> ZahlungsZuordnungen => Set<ZahlungsZuordnung>();

    public DbSet<Mahnung> Mahnungen => Set<Mahnung>();

    public DbSet<RechnungsNummer> RechnungsNummern => Set<RechnungsNummer>();

    public DbSet<DokumentVorlage> DokumentVorlagen => Set<DokumentVorlage>();

    public DbSet<DokumentArtefakt> DokumentArtefakte => Set<DokumentArtefakt>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        // Keeps EigeneDaten out of the model so it is never mapped as an entity or owned type,
        // even though the context holds one.
        modelBuilder.Ignore<EigeneDaten>();

        // Keying the reservation by RechnungId allows at most one reservation per invoice, and the
        // unique Nummer index makes a second reservation of the same number fail on SaveChanges.
        modelBuilder.Entity<NummernReservierung>()
            .HasKey(n => n.RechnungId);

        modelBuilder.Entity<NummernReservierung>()
            .HasIndex(n => n.Nummer)
            .IsUnique();

        // With RechnungsJahr null every invoice is visible; once it is set, invoices dated in any
        // other year are left out of all Rechnung queries, including navigations loaded from
        // Kunde, unless IgnoreQueryFilters is used.
        modelBuilder.Entity<Rechnung>()
            .HasQueryFilter(r => _eigeneDaten.RechnungsJahr == null || r.Datum.Year == _eigeneDaten.RechnungsJahr);

        // Round-trips Money through its cent count: a value whose Cents is 1999 is written as 1999
        // and read back as new Money(1999).
        ValueConverter<Money, long> moneyConverter = new(
            value => value.Cents,
            value => new Money(value));

        // Same cent mapping, but a null Money stays a null column and a null column reads back as
        // null.
        ValueConverter<Money?, long?> moneyNullableConverter = new(
            value => value.HasValue ? value.Value.Cents : null,
            value => value.HasValue ? new Money(value.Value) : null);

        ValueConverter<HashSet<Zahlungsart>, string> zahlungsartenConverter = new(
            value => SerializeErlaubteZahlungsarten(value),
            value => DeserializeErlaubteZahlungsarten(value));

        // A HashSet is mutable, so change tracking needs this comparer: equality is by set
        // contents, the XOR hash ignores element order, and the snapshot is a copy so in-place Add
        // or Remove is detected as a change.
        ValueComparer<HashSet<Zahlungsart>> zahlungsartenComparer = new(
            (a, b) => a == null ? b == null : b != null && a.SetEquals(b),
            value => value == null ? 0 : value.Aggregate(0, (hash, item) => hash ^ item.GetHashCode()),
            value => value == null ? null! : new HashSet<Zahlungsart>(value));

        // The unique index lives in the database, so it holds across all years, not only the rows
        // the query filter shows.
        modelBuilder.Entity<Rechnung>()
            .HasIndex(r => r.Rechnungsnummer)
            .IsUnique();

        modelBuilder.Entity<Kunde>()
            .Property(kunde => kunde.Kundennummer)
            .HasMaxLength(NummerMaxLength);

        // The filter leaves empty Kundennummer values out of the index, so any number of customers
        // may have a blank number while non-blank ones must be unique.
        modelBuilder.Entity<Kunde>()
            .HasIndex(r => r.Kundennummer)
            .IsUnique()
            .HasFilter("[Kundennummer] <> ''");

        modelBuilder.Entity<Artikel>()
            .Property(artikel => artikel.Nummer)
            .HasMaxLength(NummerMaxLength);

        modelBuilder.Entity<Artikel>()
            .HasIndex(artikel => artikel.Nummer)
            .IsUnique()
            .HasFilter("[Nummer] <> ''");

        // Owned types map to columns of the Kunde table by default rather than to tables of their
        // own.
        modelBuilder.Entity<Kunde>()
            .OwnsOne<Adresse>(kunde => kunde.Postadresse);

        modelBuilder.Entity<Kunde>()
            .OwnsOne<Adresse>(kunde => kunde.Lieferadresse);

        modelBuilder.Entity<Kunde>()
            .OwnsOne<Steuerangaben>(kunde => kunde.Steuerangaben);

        modelBuilder.Entity<Kunde>()
            .OwnsOne<Kontaktangaben>(kunde => kunde.Kontaktangaben);

        modelBuilder.Entity<Kunde>()
            .OwnsOne<Bankverbindung>(kunde => kunde.Bankverbindung);

        modelBuilder.Entity<Kunde>()
            .HasMany(kunde => kunde.Kontakte)
            .WithOne(kontakt => kontakt.Kunde)
            .HasForeignKey(kontakt => kontakt.KundeId);

        // A one-way link to a single Kontakt, separate from the Kontakte collection; WithMany()
        // declares no inverse navigation.
        modelBuilder.Entity<Kunde>()
            .HasOne(kunde => kunde.Ansprechpartner)
            .WithMany()
            .HasForeignKey(kunde => kunde.AnsprechpartnerId);

        modelBuilder.Entity<Konto>()
            .OwnsOne<Bankverbindung>(konto => konto.Bankverbindung);

        // Both converter and comparer are needed: the converter for storage, the comparer so edits
        // to the set are saved.
        modelBuilder.Entity<Konto>()
            .Property(konto => konto.ErlaubteZahlungsarten)
            .HasConversion(zahlungsartenConverter, zahlungsartenComparer);

        modelBuilder.Entity<Konto>()
            .HasIndex(konto => konto.Bezeichnung);

        modelBuilder.Entity<Rechnung>()
            .HasMany(rechnung => rechnung.Positionen)
            .WithOne(position => position.Rechnung)
            .HasForeignKey(position => position.RechnungId);

        modelBuilder.Entity<Rechnung>()
            .OwnsOne<Bankverbindung>(daten => daten.Bankverbindung);

        modelBuilder.Entity<Artikel>()
            .Property(artikel => artikel.Standardpreis)
            .HasConversion(moneyConverter);

        modelBuilder.Entity<Position>()
            .Property(position => position.EinzelNetto)
            .HasConversion(moneyConverter);

        modelBuilder.Entity<Rechnung>()
            .Property(rechnung => rechnung.RabattGesamt)
            .HasConversion(moneyConverter);

        modelBuilder.Entity<Rechnung>()
            .Property(rechnung => rechnung.SummeNetto)
            .HasConversion(moneyConverter);

        modelBuilder.Entity<Rechnung>()
            .Property(rechnung => rechnung.SummeSteuer)
            .HasConversion(moneyConverter);

        modelBuilder.Entity<Rechnung>()
            .Property(rechnung => rechnung.SummeBrutto)
            .HasConversion(moneyConverter);

        modelBuilder.Entity<Rechnung>()
            .Property(rechnung => rechnung.SummeBezahlt)
            .HasConversion(moneyConverter);

        modelBuilder.Entity<Zahlung>()
            .Property(zahlung => zahlung.Betrag)
            .HasConversion(moneyConverter);

        modelBuilder.Entity<ZahlungsZuordnung>()
            .Property(zuordnung => zuordnung.Betrag)
            .HasConversion(moneyConverter);

        modelBuilder.Entity<Mahnung>()
            .Property(mahnung => mahnung.Gebuehr)
            .HasConversion(moneyNullableConverter);

        modelBuilder.Entity<Mahnung>()
            .Property(mahnung => mahnung.VerzugszinsBetrag)
            .HasConversion(moneyNullableConverter);

        modelBuilder.Entity<Rechnung>()
            .HasOne(rechnung => rechnung.Kunde)
            .WithMany(kunde => kunde.Rechnungen)
            .HasForeignKey(rechnung => rechnung.KundeId);

        // An explicit key so allocations are identified by Id rather than by the Zahlung, Rechnung
        // or Mahnung they link.
        modelBuilder.Entity<ZahlungsZuordnung>()
            .HasKey(zuordnung => zuordnung.Id);

        modelBuilder.Entity<ZahlungsZuordnung>()
            .HasIndex(zuordnung => new { zuordnung.RechnungId, zuordnung.MahnungId });

        // Deleting a Zahlung deletes its allocations.
        modelBuilder.Entity<ZahlungsZuordnung>()
            .HasOne(zuordnung => zuordnung.Zahlung)
            .WithMany(zahlung => zahlung.Zuordnungen)
            .HasForeignKey(zuordnung => zuordnung.ZahlungId)
            .OnDelete(DeleteBehavior.Cascade);

        // Deleting a Rechnung deletes the allocations made to it.
        modelBuilder.Entity<ZahlungsZuordnung>()
            .HasOne(zuordnung => zuordnung.Rechnung)
            .WithMany(rechnung => rechnung.ZahlungsZuordnungen)
            .HasForeignKey(zuordnung => zuordnung.RechnungId)
            .OnDelete(DeleteBehavior.Cascade);

        // Deleting a Mahnung keeps the allocation and clears its MahnungId to null.
        modelBuilder.Entity<ZahlungsZuordnung>()
            .HasOne(zuordnung => zuordnung.Mahnung)
            .WithMany()
            .HasForeignKey(zuordnung => zuordnung.MahnungId)
            .OnDelete(DeleteBehavior.SetNull);

        // A Konto that still has Zahlungen cannot be deleted; the database rejects the delete
        // instead of cascading.
        modelBuilder.Entity<Zahlung>()
            .HasOne(zahlung => zahlung.Konto)
            .WithMany(konto => konto.Zahlungen)
            .HasForeignKey(zahlung => zahlung.KontoId)
            .OnDelete(DeleteBehavior.Restrict);

        // Invoice addresses are owned copies, independent of the Kunde's own addresses.
        modelBuilder.Entity<Rechnung>(entity =>
        {
            entity.OwnsOne<Adresse>(r => r.Lieferadresse);
            entity.OwnsOne<Adresse>(r => r.Rechnungsadresse);
        });

        modelBuilder.Entity<DokumentVorlage>()
            .HasIndex(vorlage => vorlage.Name)
            .IsUnique();

        // Composite index for lookups by template type and validity together.
        modelBuilder.Entity<DokumentVorlage>()
            .HasIndex(vorlage => new { vorlage.Typ, vorlage.IstGueltig });

        // Artifacts are looked up by type and document number, by content hash, and by creation
        // time; none of these indexes is unique.
        modelBuilder.Entity<DokumentArtefakt>()
            .HasIndex(artefakt => new { artefakt.Typ, artefakt.Belegnummer });

        modelBuilder.Entity<DokumentArtefakt>()
            .HasIndex(artefakt => artefakt.Sha256);

        modelBuilder.Entity<DokumentArtefakt>()
            .HasIndex(artefakt => artefakt.ErstelltAm);
    }

    /// <summary>
    /// Sorting the names makes the stored string independent of set order, so sets {B, A} and {A,
    /// B} both become "A;B". A null or empty set becomes an empty string.
    /// </summary>
    private static string SerializeErlaubteZahlungsarten(HashSet<Zahlungsart>? value)
    {
        if (value is null || value.Count == 0)
        {
            return string.Empty;
        }

        return string.Join(';', value
            .Select(v => v.ToString())
            .OrderBy(v => v));
    }

    /// <summary>
    /// Blank input yields an empty set. Parts are trimmed and empty parts skipped, so " A ; ;B"
    /// gives {A, B}. Names that Enum.TryParse rejects are silently dropped, and a numeric string is
    /// accepted as the matching enum value.
    /// </summary>
    private static HashSet<Zahlungsart> DeserializeErlaubteZahlungsarten(string? value)
    {
        var result = new HashSet<Zahlungsart>();
        if (string.IsNullOrWhiteSpace(value))
        {
            return result;
        }

        foreach (var part in value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (Enum.TryParse<Zahlungsart>(part, out var parsed))
            {
                result.Add(parsed);
            }
        }

        return result;
    }
}
