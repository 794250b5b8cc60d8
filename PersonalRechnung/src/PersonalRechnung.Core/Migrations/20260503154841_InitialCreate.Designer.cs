#pragma warning disable 1591
using Microsoft.EntityFrameworkCore;

namespace PersonalRechnung.Migrations
{
    partial class InitialCreate
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(global::Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.6")
                .HasAnnotation("Relational:MaxIdentifierLength", 128);

            global::Microsoft.EntityFrameworkCore.SqlServerModelBuilderExtensions.UseIdentityColumns(modelBuilder);

            modelBuilder.Entity("PersonalRechnung.Core.Models.Artikel", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Beschreibung")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Bezeichnung")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Einheit")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("IstAuslaufartikel")
                        .HasColumnType("bit");

                    b.Property<bool>("IstGelistet")
                        .HasColumnType("bit");

                    b.Property<bool>("IstNichtLieferbar")
                        .HasColumnType("bit");

                    b.Property<int>("Kategorie")
                        .HasColumnType("int");

                    b.Property<string>("Nummer")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<long>("Standardpreis")
                        .HasColumnType("bigint");

                    b.HasKey("Id");

                    b.ToTable("Artikel");
                });

            modelBuilder.Entity("PersonalRechnung.Core.Models.Kontakt", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Guid?>("EigeneDatenId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Email")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("Gender")
                        .HasColumnType("int");

                    b.Property<string>("Handy")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Guid?>("KundeId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Nachname")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Rolle")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Telefon")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Vorname")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("KundeId");

                    b.ToTable("Kontakte");
                });

            modelBuilder.Entity("PersonalRechnung.Core.Models.Konto", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Bezeichnung")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<bool>("IstAktiv")
                        .HasColumnType("bit");

                    b.Property<bool>("IstStandardFuerEingang")
                        .HasColumnType("bit");

                    b.Property<int>("KontoTyp")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("Bezeichnung");

                    b.ToTable("Konten");
                });

            modelBuilder.Entity("PersonalRechnung.Core.Models.Kunde", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Guid?>("AnsprechpartnerId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Kundennummer")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.HasKey("Id");

                    b.HasIndex("AnsprechpartnerId");

                    b.HasIndex("Kundennummer")
                        .IsUnique();

                    b.ToTable("Kunden");
                });

            modelBuilder.Entity("PersonalRechnung.Core.Models.Mahnung", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.DateOnly>("Datum")
                        .HasColumnType("date");

                    b.Property<long?>("Gebuehr")
                        .HasColumnType("bigint");

                    b.Property<string>("Notiz")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Guid>("RechnungId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<int>("Stufe")
                        .HasColumnType("int");

                    b.Property<string>("Text")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("Versandart")
                        .HasColumnType("int");

                    b.Property<decimal?>("Verzugszins")
                        .HasColumnType("decimal(18,2)");

                    b.HasKey("Id");

                    b.HasIndex("RechnungId");

                    b.ToTable("Mahnungen");
                });

            modelBuilder.Entity("PersonalRechnung.Core.Models.NummernReservierung", b =>
                {
                    b.Property<global::System.Guid>("RechnungId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.DateTime?>("FinalisiertAm")
                        .HasColumnType("datetime2");

                    b.Property<int>("Nummer")
                        .HasColumnType("int");

                    b.Property<global::System.DateTime>("ReserviertAm")
                        .HasColumnType("datetime2");

                    b.HasKey("RechnungId");

                    b.HasIndex("Nummer")
                        .IsUnique();

                    b.ToTable("NummernReservierungen");
                });

            modelBuilder.Entity("PersonalRechnung.Core.Models.Position", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Guid?>("ArtikelId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Bezeichnung")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Einheit")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<long>("EinzelNetto")
                        .HasColumnType("bigint");

                    b.Property<global::System.DateOnly?>("Leistungsdatum")
                        .HasColumnType("date");

                    b.Property<int>("Menge")
                        .HasColumnType("int");

                    b.Property<decimal>("RabattProzent")
                        .HasColumnType("decimal(18,2)");

                    b.Property<global::System.Guid>("RechnungId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<int>("Steuersatz")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("ArtikelId");

                    b.HasIndex("RechnungId");

                    b.ToTable("Positionen");
                });

            modelBuilder.Entity("PersonalRechnung.Core.Models.Rechnung", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("AnsprechpartnerNachname")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("AnsprechpartnerVorname")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.DateTime>("CreatedAt")
                        .HasColumnType("datetime2");

                    b.Property<string>("CreatedBy")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.DateOnly>("Datum")
                        .HasColumnType("date");

                    b.Property<string>("ERechnungId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ERechnungProfil")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.DateOnly?>("Faelligkeitsdatum")
                        .HasColumnType("date");

                    b.Property<string>("FloskelAngebot")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("FloskelAuftrag")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("FloskelDanke")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("FloskelRechnung")
                        .HasColumnType("nvarchar(max)");

                    b.Property<bool>("IsKleinunternehmer")
                        .HasColumnType("bit");

                    b.Property<global::System.Guid>("KundeId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("KundenUstId")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Kundenname")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<int>("LfdNummer")
                        .HasColumnType("int");

                    b.Property<global::System.DateOnly?>("Lieferdatum")
                        .HasColumnType("date");

                    b.Property<bool>("Mahnstopp")
                        .HasColumnType("bit");

                    b.Property<int?>("Mahnstufe")
                        .HasColumnType("int");

                    b.Property<string>("Notiz")
                        .HasColumnType("nvarchar(max)");

                    b.Property<long>("RabattGesamt")
                        .HasColumnType("bigint");

                    b.Property<string>("Rechnungsnummer")
                        .IsRequired()
                        .HasColumnType("nvarchar(450)");

                    b.Property<int>("Rechnungstyp")
                        .HasColumnType("int");

                    b.Property<string>("Referenz")
                        .HasColumnType("nvarchar(max)");

                    b.Property<byte[]>("RowVersion")
                        .IsConcurrencyToken()
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("rowversion");

                    b.Property<decimal?>("SkontoProzent")
                        .HasColumnType("decimal(18,2)");

                    b.Property<int?>("SkontoTage")
                        .HasColumnType("int");

                    b.Property<int>("Status")
                        .HasColumnType("int");

                    b.Property<int>("SteuerModusZumZeitpunkt")
                        .HasColumnType("int");

                    b.Property<string>("Steuerhinweis")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("SteuerhinweisSnapshot")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("SteuernummerSnapshot")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.DateTime?>("UpdatedAt")
                        .HasColumnType("datetime2");

                    b.Property<string>("UpdatedBy")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("UstIdSnapshot")
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Guid?>("VorlageId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<int>("VorlageTyp")
                        .HasColumnType("int");

                    b.Property<string>("Waehrung")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("ZahlungsartVorschlag")
                        .HasColumnType("nvarchar(max)");

                    b.Property<int?>("Zahlungsziel")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("KundeId");

                    b.HasIndex("Rechnungsnummer")
                        .IsUnique();

                    b.ToTable("Rechnungen");
                });

            modelBuilder.Entity("PersonalRechnung.Core.Models.RechnungsNummer", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<int>("Nummer")
                        .HasColumnType("int");

                    b.Property<int>("Status")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.ToTable("RechnungsNummern");
                });

            modelBuilder.Entity("PersonalRechnung.Core.Models.Zahlung", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Absender")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<long>("Betrag")
                        .HasColumnType("bigint");

                    b.Property<global::System.DateOnly>("Datum")
                        .HasColumnType("date");

                    b.Property<string>("IBAN")
                        .IsRequired()
                        .HasColumnType("nvarchar(max)");

                    b.Property<global::System.Guid?>("KontoId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<string>("Notiz")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Rechnungsnummer")
                        .HasColumnType("nvarchar(max)");

                    b.Property<string>("Referenz")
                        .HasColumnType("nvarchar(max)");

                    b.Property<long?>("SkontoAbzug")
                        .HasColumnType("bigint");

                    b.Property<int>("Zahlungsart")
                        .HasColumnType("int");

                    b.HasKey("Id");

                    b.HasIndex("KontoId");

                    b.ToTable("Zahlungen");
                });

            modelBuilder.Entity("PersonalRechnung.Core.Models.ZahlungsZuordnung", b =>
                {
                    b.Property<global::System.Guid>("ZahlungId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<global::System.Guid>("RechnungId")
                        .HasColumnType("uniqueidentifier");

                    b.Property<long>("Betrag")
                        .HasColumnType("bigint");

                    b.HasKey("ZahlungId", "RechnungId");

                    b.HasIndex("RechnungId");

                    b.ToTable("ZahlungsZuordnungen");
                });

            modelBuilder.Entity("PersonalRechnung.Core.Models.Kontakt", b =>
                {
                    b.HasOne("PersonalRechnung.Core.Models.Kunde", "Kunde")
                        .WithMany("Kontakte")
                        .HasForeignKey("KundeId");

                    b.Navigation("Kunde");
                });

            modelBuilder.Entity("PersonalRechnung.Core.Models.Konto", b =>
                {
                    b.OwnsOne("PersonalRechnung.Core.Models.Bankverbindung", "Bankverbindung", b1 =>
                        {
                            b1.Property<global::System.Guid>("KontoId")
                                .HasColumnType("uniqueidentifier");

                            b1.Property<string>("Bank")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Bic")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Iban")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Kontoinhaber")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.HasKey("KontoId");

                            b1.ToTable("Konten");

                            b1.WithOwner()
                                .HasForeignKey("KontoId");
                        });

                    b.Navigation("Bankverbindung");
                });

            modelBuilder.Entity("PersonalRechnung.Core.Models.Kunde", b =>
                {
                    b.HasOne("PersonalRechnung.Core.Models.Kontakt", "Ansprechpartner")
                        .WithMany()
                        .HasForeignKey("AnsprechpartnerId");

                    b.OwnsOne("PersonalRechnung.Core.Models.Bankverbindung", "Bankverbindung", b1 =>
                        {
                            b1.Property<global::System.Guid>("KundeId")
                                .HasColumnType("uniqueidentifier");

                            b1.Property<string>("Bank")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Bic")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Iban")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Kontoinhaber")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.HasKey("KundeId");

                            b1.ToTable("Kunden");

                            b1.WithOwner()
                                .HasForeignKey("KundeId");
                        });

                    b.OwnsOne("PersonalRechnung.Core.Models.Adresse", "Lieferadresse", b1 =>
                        {
                            b1.Property<global::System.Guid>("KundeId")
                                .HasColumnType("uniqueidentifier");

                            b1.Property<string>("Hausnummer")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Land")
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Ort")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Plz")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Strasse")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.HasKey("KundeId");

                            b1.ToTable("Kunden");

                            b1.WithOwner()
                                .HasForeignKey("KundeId");
                        });

                    b.OwnsOne("PersonalRechnung.Core.Models.Adresse", "Postadresse", b1 =>
                        {
                            b1.Property<global::System.Guid>("KundeId")
                                .HasColumnType("uniqueidentifier");

                            b1.Property<string>("Hausnummer")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Land")
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Ort")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Plz")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Strasse")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.HasKey("KundeId");

                            b1.ToTable("Kunden");

                            b1.WithOwner()
                                .HasForeignKey("KundeId");
                        });

                    b.OwnsOne("PersonalRechnung.Core.Models.ValueObjects.Kontaktangaben", "Kontaktangaben", b1 =>
                        {
                            b1.Property<global::System.Guid>("KundeId")
                                .HasColumnType("uniqueidentifier");

                            b1.Property<string>("Email")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Fax")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Handy")
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Telefon")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Webseite")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.HasKey("KundeId");

                            b1.ToTable("Kunden");

                            b1.WithOwner()
                                .HasForeignKey("KundeId");
                        });

                    b.OwnsOne("PersonalRechnung.Core.Models.ValueObjects.Steuerangaben", "Steuerangaben", b1 =>
                        {
                            b1.Property<global::System.Guid>("KundeId")
                                .HasColumnType("uniqueidentifier");

                            b1.Property<string>("Steuernummer")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("UstId")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.HasKey("KundeId");

                            b1.ToTable("Kunden");

                            b1.WithOwner()
                                .HasForeignKey("KundeId");
                        });

                    b.Navigation("Ansprechpartner");

                    b.Navigation("Bankverbindung");

                    b.Navigation("Kontaktangaben");

                    b.Navigation("Lieferadresse");

                    b.Navigation("Postadresse")
                        .IsRequired();

                    b.Navigation("Steuerangaben");
                });

            modelBuilder.Entity("PersonalRechnung.Core.Models.Mahnung", b =>
                {
                    b.HasOne("PersonalRechnung.Core.Models.Rechnung", "Rechnung")
                        .WithMany("Mahnungen")
                        .HasForeignKey("RechnungId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Rechnung");
                });

            modelBuilder.Entity("PersonalRechnung.Core.Models.Position", b =>
                {
                    b.HasOne("PersonalRechnung.Core.Models.Artikel", "Artikel")
                        .WithMany()
                        .HasForeignKey("ArtikelId");

                    b.HasOne("PersonalRechnung.Core.Models.Rechnung", "Rechnung")
                        .WithMany("Positionen")
                        .HasForeignKey("RechnungId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Artikel");

                    b.Navigation("Rechnung");
                });

            modelBuilder.Entity("PersonalRechnung.Core.Models.Rechnung", b =>
                {
                    b.HasOne("PersonalRechnung.Core.Models.Kunde", "Kunde")
                        .WithMany("Rechnungen")
                        .HasForeignKey("KundeId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.OwnsOne("PersonalRechnung.Core.Models.Bankverbindung", "Bankverbindung", b1 =>
                        {
                            b1.Property<global::System.Guid>("RechnungId")
                                .HasColumnType("uniqueidentifier");

                            b1.Property<string>("Bank")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Bic")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Iban")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Kontoinhaber")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.HasKey("RechnungId");

                            b1.ToTable("Rechnungen");

                            b1.WithOwner()
                                .HasForeignKey("RechnungId");
                        });

                    b.OwnsOne("PersonalRechnung.Core.Models.Adresse", "Lieferadresse", b1 =>
                        {
                            b1.Property<global::System.Guid>("RechnungId")
                                .HasColumnType("uniqueidentifier");

                            b1.Property<string>("Hausnummer")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Land")
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Ort")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Plz")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Strasse")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.HasKey("RechnungId");

                            b1.ToTable("Rechnungen");

                            b1.WithOwner()
                                .HasForeignKey("RechnungId");
                        });

                    b.OwnsOne("PersonalRechnung.Core.Models.Adresse", "Rechnungsadresse", b1 =>
                        {
                            b1.Property<global::System.Guid>("RechnungId")
                                .HasColumnType("uniqueidentifier");

                            b1.Property<string>("Hausnummer")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Land")
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Ort")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Plz")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.Property<string>("Strasse")
                                .IsRequired()
                                .HasColumnType("nvarchar(max)");

                            b1.HasKey("RechnungId");

                            b1.ToTable("Rechnungen");

                            b1.WithOwner()
                                .HasForeignKey("RechnungId");
                        });

                    b.Navigation("Bankverbindung")
                        .IsRequired();

                    b.Navigation("Kunde");

                    b.Navigation("Lieferadresse");

                    b.Navigation("Rechnungsadresse");
                });

            modelBuilder.Entity("PersonalRechnung.Core.Models.Zahlung", b =>
                {
                    b.HasOne("PersonalRechnung.Core.Models.Konto", "Konto")
                        .WithMany("Zahlungen")
                        .HasForeignKey("KontoId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.SetNull);

                    b.Navigation("Konto");
                });

            modelBuilder.Entity("PersonalRechnung.Core.Models.ZahlungsZuordnung", b =>
                {
                    b.HasOne("PersonalRechnung.Core.Models.Rechnung", "Rechnung")
                        .WithMany("ZahlungsZuordnungen")
                        .HasForeignKey("RechnungId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.HasOne("PersonalRechnung.Core.Models.Zahlung", "Zahlung")
                        .WithMany("Zuordnungen")
                        .HasForeignKey("ZahlungId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Rechnung");

                    b.Navigation("Zahlung");
                });

            modelBuilder.Entity("PersonalRechnung.Core.Models.Konto", b =>
                {
                    b.Navigation("Zahlungen");
                });

            modelBuilder.Entity("PersonalRechnung.Core.Models.Kunde", b =>
                {
                    b.Navigation("Kontakte");

                    b.Navigation("Rechnungen");
                });

            modelBuilder.Entity("PersonalRechnung.Core.Models.Rechnung", b =>
                {
                    b.Navigation("Mahnungen");

                    b.Navigation("Positionen");

                    b.Navigation("ZahlungsZuordnungen");
                });

            modelBuilder.Entity("PersonalRechnung.Core.Models.Zahlung", b =>
                {
                    b.Navigation("Zuordnungen");
                });
#pragma warning restore 612, 618
        }
    }
}
