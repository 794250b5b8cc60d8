/*
 * Builds the entire SQLite schema for RechnungDbContext in one step, and tears it down again. The
 * attributes bind the migration to RechnungDbContext, and EF Core records its id in the migrations
 * history table once Up succeeds. Up creates sixteen tables with principals before dependents, so
 * every foreign key finds its target: advisor, lookup and currency tables first, then bank
 * accounts, coaching and rates, then invoices, then the tables that hang off invoices, and the
 * link table last. All indexes are created after every table exists. Down drops the same sixteen
 * tables, each one only after every table referencing it is gone.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PersonalRechnung.Data;

#nullable disable

namespace PersonalRechnung.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(RechnungDbContext))]
    [Migration("20260503154841_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Berater is created first because BankKonto, Coaching and Rechnung all reference it.
            // Besides Id, only Nachname, Vorname, Firmenname and the integer StandardLeitwaehrung
            // are required; every other column accepts NULL. The maxLength values live in the
            // model only, because a SQLite TEXT column has no length limit of its own, so a longer
            // string is not rejected by the database. Logo is a BLOB, so the image bytes are
            // stored inside the row and come back with any query that selects the whole entity.
            migrationBuilder.CreateTable(
                name: "Berater",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Nachname = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Vorname = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Titel = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    Position = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Email = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    Telefon = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Firmenname = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Strasse = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    PostfachPostleitzahl = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true),
                    Postleitzahl = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true),
                    Stadt = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Land = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Telefonzentrale = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Webseite = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    Logo = table.Column<byte[]>(type: "BLOB", nullable: true),
                    StandardLeitwaehrung = table.Column<int>(type: "INTEGER", nullable: false),
                    StandardWaehrungZusatztext = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    StandardTextBrief = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    StandardEndformel = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true)
                },
                constraints: table =>
                {
                    // The Autoincrement annotation makes Id an INTEGER PRIMARY KEY AUTOINCREMENT,
                    // so SQLite hands out increasing ids and never reuses the id of a deleted row.
                    // With rows 1 to 5 and row 5 deleted, the next insert still gets 6. Every
                    // table below uses the same key pattern.
                    table.PrimaryKey("PK_Berater", x => x.Id);
                });

            // KategorieErstattung is a lookup table whose only dependent is
            // RechnungEingabe.KategorieErstattungId. It must therefore exist before
            // RechnungEingabe is created. IstAktiv is a required boolean stored as INTEGER 0 or 1.
            migrationBuilder.CreateTable(
                name: "KategorieErstattung",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    BuchhalterCode = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    Beschreibung = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    IstAktiv = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The key name PK_KategorieErstattung is the name that the RechnungEingabe
                    // foreign key and any later migration refer to. Renaming it means changing
                    // those places together.
                    table.PrimaryKey("PK_KategorieErstattung", x => x.Id);
                });

            // KategorieKlientenRechnung is referenced only by RechnKlient.KategorieRechnungId.
            // SortierOrder is a required integer with no index, so sorting by it reads the whole
            // table.
            migrationBuilder.CreateTable(
                name: "KategorieKlientenRechnung",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Beschreibung = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    SortierOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    IstAktiv = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // This table has to exist before RechnKlient is created, because that table's
                    // category constraint points at this key.
                    table.PrimaryKey("PK_KategorieKlientenRechnung", x => x.Id);
                });

            // MWSTKategorie takes part in no foreign key in this migration, so its position in Up
            // and Down does not matter. Both percentage columns have precision 5 and scale 2,
            // which describes values up to 999.99, such as 8.10. They are stored as TEXT, and
            // SQLite does not enforce that precision. GültigVon is required, while GültigBis may
            // be NULL, so a row can have a start without an end.
            migrationBuilder.CreateTable(
                name: "MWSTKategorie",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Beschreibung = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    ProzentsatzSollte = table.Column<decimal>(type: "TEXT", precision: 5, scale: 2, nullable: false),
                    ProzentsatzIstochste = table.Column<decimal>(type: "TEXT", precision: 5, scale: 2, nullable: false),
                    IstAktiv = table.Column<bool>(type: "INTEGER", nullable: false),
                    GültigVon = table.Column<DateTime>(type: "TEXT", nullable: false),
                    GültigBis = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Same autoincrement key as the other tables; nothing in this migration
                    // references it.
                    table.PrimaryKey("PK_MWSTKategorie", x => x.Id);
                });

            // MWSTSatz also has no foreign key constraints of its own. Prozentsatz and
            // ProzentsatzNichtAbziehbar share the 5,2 shape of the category percentages. Three
            // separate BuchhalterCode columns of up to 50 characters sit beside one validity range
            // made of a required GültigVon and an optional GültigBis.
            migrationBuilder.CreateTable(
                name: "MWSTSatz",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    MWSTKategorieId = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Beschreibung = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    Prozentsatz = table.Column<decimal>(type: "TEXT", precision: 5, scale: 2, nullable: false),
                    ProzentsatzNichtAbziehbar = table.Column<decimal>(type: "TEXT", precision: 5, scale: 2, nullable: false),
                    IstAktiv = table.Column<bool>(type: "INTEGER", nullable: false),
                    GültigVon = table.Column<DateTime>(type: "TEXT", nullable: false),
                    GültigBis = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Bemerkung = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    BuchhalterCode = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    BuchhalterCodeRC = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    BuchhalterCodeRCGegen = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    // With no inbound or outbound constraints, this table can be dropped at any
                    // point in Down without ordering concerns.
                    table.PrimaryKey("PK_MWSTSatz", x => x.Id);
                });

            // Referenzwaehrung is the target of eleven foreign keys spread across six tables, more
            // than any other table here, and all of them use Restrict. A currency row used by any
            // rate, invoice, client invoice, log or expense entry therefore cannot be deleted.
            // Kurs uses precision 18 and scale 6, which allows up to twelve integer digits and six
            // decimals, such as 1.083450. IstLokaleWaehrung is a required boolean.
            migrationBuilder.CreateTable(
                name: "Referenzwaehrung",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Bezeichnung = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    WaehrungZusatztext = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    Kurs = table.Column<decimal>(type: "TEXT", precision: 18, scale: 6, nullable: false),
                    GültigAb = table.Column<DateTime>(type: "TEXT", nullable: false),
                    BuchhalterCode = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    IstLokaleWaehrung = table.Column<bool>(type: "INTEGER", nullable: false),
                    BerIntervall = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Every table that references a currency is created after this point. This
                    // order is what lets their constraints resolve.
                    table.PrimaryKey("PK_Referenzwaehrung", x => x.Id);
                });

            // BankKonto rows belong to one Berater through the required BeraterId. The Iban length
            // of 34 matches the longest IBAN the standard allows. The Bic length of 11 covers both
            // the 8-character and the 11-character BIC forms. IstDefault and IstAktiv are required
            // booleans with no index on them.
            migrationBuilder.CreateTable(
                name: "BankKonto",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    BeraterId = table.Column<int>(type: "INTEGER", nullable: false),
                    Bankbezeichnung = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Iban = table.Column<string>(type: "TEXT", maxLength: 34, nullable: true),
                    Bic = table.Column<string>(type: "TEXT", maxLength: 11, nullable: true),
                    Kontoinhaber = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    IstDefault = table.Column<bool>(type: "INTEGER", nullable: false),
                    IstAktiv = table.Column<bool>(type: "INTEGER", nullable: false),
                    Bemerkung = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    // This is the standard autoincrement primary key. It is unrelated to the
                    // IstDefault flag.
                    table.PrimaryKey("PK_BankKonto", x => x.Id);
                    // Restrict means deleting a Berater that still has any BankKonto row fails.
                    // The accounts have to be deleted or moved to another Berater first.
                    table.ForeignKey(
                        name: "FK_BankKonto_Berater_BeraterId",
                        column: x => x.BeraterId,
                        principalTable: "Berater",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Coaching holds one set of counters per row, tied to a Berater. The decimal hour
            // columns use precision 5 and scale 2, describing values up to 999.99. The count
            // columns are plain integers. LastModified is required, so every insert must carry a
            // timestamp.
            migrationBuilder.CreateTable(
                name: "Coaching",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    BeraterId = table.Column<int>(type: "INTEGER", nullable: false),
                    CoachingStunden = table.Column<decimal>(type: "TEXT", precision: 5, scale: 2, nullable: false),
                    CoachingProzesse = table.Column<int>(type: "INTEGER", nullable: false),
                    CoachingGeplant = table.Column<decimal>(type: "TEXT", precision: 5, scale: 2, nullable: false),
                    NeueKlienten = table.Column<int>(type: "INTEGER", nullable: false),
                    KlientenAlt = table.Column<int>(type: "INTEGER", nullable: false),
                    CallsWeek = table.Column<int>(type: "INTEGER", nullable: false),
                    WorkshopHour = table.Column<int>(type: "INTEGER", nullable: false),
                    WorkshopHead = table.Column<int>(type: "INTEGER", nullable: false),
                    LastModified = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // CoachingMonat references this key, which is why Coaching is created before
                    // it in Up and dropped after it in Down.
                    table.PrimaryKey("PK_Coaching", x => x.Id);
                    // Restrict blocks deleting a Berater that still has Coaching rows. The
                    // constraint works together with the BankKonto and Rechnung constraints on the
                    // same Berater key.
                    table.ForeignKey(
                        name: "FK_Coaching_Berater_BeraterId",
                        column: x => x.BeraterId,
                        principalTable: "Berater",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // CurrencyRate stores a rate from one Referenzwaehrung to another, valid from
            // EffectiveDate. Rate uses the same 18,6 shape as Referenzwaehrung.Kurs, so a value
            // like 0.945120 keeps all six decimals.
            migrationBuilder.CreateTable(
                name: "CurrencyRate",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FromCurrencyId = table.Column<int>(type: "INTEGER", nullable: false),
                    ToCurrencyId = table.Column<int>(type: "INTEGER", nullable: false),
                    Rate = table.Column<decimal>(type: "TEXT", precision: 18, scale: 6, nullable: false),
                    EffectiveDate = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Each rate row gets its own autoincrement id. The currency pair and date are
                    // indexed but are not a key.
                    table.PrimaryKey("PK_CurrencyRate", x => x.Id);
                    // The constraint on FromCurrencyId has no single-column index of its own.
                    // Lookups by it use IX_CurrencyRate_FromCurrencyId_ToCurrencyId_EffectiveDate,
                    // whose leading column is FromCurrencyId.
                    table.ForeignKey(
                        name: "FK_CurrencyRate_Referenzwaehrung_FromCurrencyId",
                        column: x => x.FromCurrencyId,
                        principalTable: "Referenzwaehrung",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // The second constraint to the same table needs a distinct name. Because
                    // ToCurrencyId is only the second column of the composite index, it gets its
                    // own index, IX_CurrencyRate_ToCurrencyId.
                    table.ForeignKey(
                        name: "FK_CurrencyRate_Referenzwaehrung_ToCurrencyId",
                        column: x => x.ToCurrencyId,
                        principalTable: "Referenzwaehrung",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Rechnung is the central table, created only after Berater and Referenzwaehrung
            // exist. It stores three currency references (Waehrung, EingabeWaehrung and
            // AngezeigteWaehrung), each with its own Zusatztext and Kurs in the row. A stored rate
            // therefore stays as it is when Referenzwaehrung.Kurs changes later. Amounts use 18,2,
            // rates 18,6 and percentage keys 5,2. All amount columns are required, while the send,
            // generate and paid dates and the reference numbers may be NULL.
            // BasierendAufRechnungId is nullable and points back into this same table.
            migrationBuilder.CreateTable(
                name: "Rechnung",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    RechNummer = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    BeraterId = table.Column<int>(type: "INTEGER", nullable: false),
                    AnFirma = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    AnTitel = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    AnVorname = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    AnNachname = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    AnStrasse = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    AnPostfach = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    AnPostleitzahl = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true),
                    AnStadt = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    AnLand = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    AnUID = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    DatumErstellung = table.Column<DateTime>(type: "TEXT", nullable: false),
                    TextAnrede = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    TextGruss = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    WaehrungId = table.Column<int>(type: "INTEGER", nullable: false),
                    WaehrungZusatztext = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    WaehrungKurs = table.Column<decimal>(type: "TEXT", precision: 18, scale: 6, nullable: false),
                    EingabeWaehrungId = table.Column<int>(type: "INTEGER", nullable: false),
                    EingabeWaehrungZusatztext = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    EingabeWaehrungKurs = table.Column<decimal>(type: "TEXT", precision: 18, scale: 6, nullable: false),
                    AngezeigteWaehrungId = table.Column<int>(type: "INTEGER", nullable: false),
                    AngezeigteWaehrungZusatztext = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    AngezeigteWaehrungKurs = table.Column<decimal>(type: "TEXT", precision: 18, scale: 6, nullable: false),
                    TotalNettoCHF = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    TotalMwStCHF = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    TotalBetragCHF = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    TotalAbzugVonKlientCHF = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    TotalBruttoZuErstattenCHF = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    ErhaltenAnzahlungCHF = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    OffenerBetragCHF = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    AbschlagNetto = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    AbschlagNettoMwSt = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    AbschlagNettoTotal = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    BCVersandWeg = table.Column<int>(type: "INTEGER", nullable: false),
                    BCVersandWegBemerkung = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    BCRechnungErhalten = table.Column<bool>(type: "INTEGER", nullable: false),
                    StatusId = table.Column<int>(type: "INTEGER", nullable: false),
                    DatumLetzteMaSchnittstelle = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Bemerkung = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    BerHonorarNetHC = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    BerHonorarNet = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    BerHonorarMwStKey = table.Column<decimal>(type: "TEXT", precision: 5, scale: 2, nullable: false),
                    BerHonorarMwSt = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    BerHonorarTot = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    BerVonKlientErhMwStKey = table.Column<decimal>(type: "TEXT", precision: 5, scale: 2, nullable: false),
                    BerVonKlientErhTot = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    ZusatztextBasierendAufRechnung = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    BasierendAufRechnungId = table.Column<int>(type: "INTEGER", nullable: true),
                    DatumInvoiceGeneriert = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DatumInvoiceAbgeschickt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ReferenceNumberInvoice = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    DatumPEPPOLAbgeschickt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ReferenceNumberPeppol = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    DatumZUGFeRDAbgeschickt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ReferenceNumberZUGFeRD = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    DatumInvoicePaid = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The Rechnung key is the target of five constraints: its own self reference,
                    // CurrencyConversionLog, RechnKlient, RechnungCorrectionLog and
                    // RechnungEingabe.
                    table.PrimaryKey("PK_Rechnung", x => x.Id);
                    // Restrict means deleting a Berater that still has invoices fails, which keeps
                    // every invoice tied to an existing Berater.
                    table.ForeignKey(
                        name: "FK_Rechnung_Berater_BeraterId",
                        column: x => x.BeraterId,
                        principalTable: "Berater",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // This is the first of three constraints from Rechnung to Referenzwaehrung.
                    // Each needs its own name, and all three may point at the same currency row.
                    table.ForeignKey(
                        name: "FK_Rechnung_Referenzwaehrung_AngezeigteWaehrungId",
                        column: x => x.AngezeigteWaehrungId,
                        principalTable: "Referenzwaehrung",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // The EingabeWaehrungId constraint works like the other two. A currency used
                    // only as an input currency on one invoice is still blocked from deletion.
                    table.ForeignKey(
                        name: "FK_Rechnung_Referenzwaehrung_EingabeWaehrungId",
                        column: x => x.EingabeWaehrungId,
                        principalTable: "Referenzwaehrung",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // The WaehrungId constraint completes the set. Because all three use Restrict,
                    // any one of them is enough to stop deleting a currency an invoice uses.
                    table.ForeignKey(
                        name: "FK_Rechnung_Referenzwaehrung_WaehrungId",
                        column: x => x.WaehrungId,
                        principalTable: "Referenzwaehrung",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // This self reference is declared inside the same CREATE TABLE, so the table
                    // can point at itself. A NULL BasierendAufRechnungId skips the check. Restrict
                    // means an invoice that another invoice is based on cannot be deleted until
                    // that other invoice clears its reference or is deleted itself.
                    table.ForeignKey(
                        name: "FK_Rechnung_Rechnung_BasierendAufRechnungId",
                        column: x => x.BasierendAufRechnungId,
                        principalTable: "Rechnung",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // CoachingMonat holds per-month counters for one Coaching row, identified by Jahr and
            // Monat. The unique index created further down allows only one row per Coaching per
            // month. The Stunden columns are 5,2 decimals, and the Pyramide columns and the other
            // counts are required integers.
            migrationBuilder.CreateTable(
                name: "CoachingMonat",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CoachingId = table.Column<int>(type: "INTEGER", nullable: false),
                    Jahr = table.Column<int>(type: "INTEGER", nullable: false),
                    Monat = table.Column<int>(type: "INTEGER", nullable: false),
                    CoachingStunden = table.Column<decimal>(type: "TEXT", precision: 5, scale: 2, nullable: false),
                    CoachingStundenGeplant = table.Column<decimal>(type: "TEXT", precision: 5, scale: 2, nullable: false),
                    CoachingProzesse = table.Column<int>(type: "INTEGER", nullable: false),
                    CoachingProzesseGeplant = table.Column<int>(type: "INTEGER", nullable: false),
                    Workshops = table.Column<int>(type: "INTEGER", nullable: false),
                    WorkshopTeilnehmende = table.Column<int>(type: "INTEGER", nullable: false),
                    NeueKlienten = table.Column<int>(type: "INTEGER", nullable: false),
                    BestehendeKlienten = table.Column<int>(type: "INTEGER", nullable: false),
                    GeplanteProzesse = table.Column<int>(type: "INTEGER", nullable: false),
                    PyramideLeadership = table.Column<int>(type: "INTEGER", nullable: false),
                    PyramideTeam = table.Column<int>(type: "INTEGER", nullable: false),
                    PyramideIndividual = table.Column<int>(type: "INTEGER", nullable: false),
                    PyramideStrategy = table.Column<int>(type: "INTEGER", nullable: false),
                    PyramideTrust = table.Column<int>(type: "INTEGER", nullable: false),
                    PyramideMindset = table.Column<int>(type: "INTEGER", nullable: false),
                    PyramideHealth = table.Column<int>(type: "INTEGER", nullable: false),
                    PyramideAwareness = table.Column<int>(type: "INTEGER", nullable: false),
                    LastModified = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The row id is the primary key, while the business identity of CoachingId,
                    // Jahr and Monat is guarded by the unique index instead.
                    table.PrimaryKey("PK_CoachingMonat", x => x.Id);
                    // Restrict means a Coaching with monthly rows cannot be deleted. Its
                    // CoachingMonat rows must go first, and only then can the Berater itself be
                    // removed.
                    table.ForeignKey(
                        name: "FK_CoachingMonat_Coaching_CoachingId",
                        column: x => x.CoachingId,
                        principalTable: "Coaching",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // CurrencyConversionLog records one conversion tied to an invoice. It stores the
            // source and target currencies, three 18,2 amounts, the 18,6 SnapshotRate, and two
            // required timestamps. A row holding SourceAmount 100.00 and SnapshotRate 0.950000
            // keeps both values even if later CurrencyRate or Referenzwaehrung rows change.
            migrationBuilder.CreateTable(
                name: "CurrencyConversionLog",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    RechnungId = table.Column<int>(type: "INTEGER", nullable: false),
                    SourceCurrencyId = table.Column<int>(type: "INTEGER", nullable: false),
                    TargetCurrencyId = table.Column<int>(type: "INTEGER", nullable: false),
                    SourceAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    TargetAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    CalculatedAmount = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    SnapshotRate = table.Column<decimal>(type: "TEXT", precision: 18, scale: 6, nullable: false),
                    RateSourceDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ConvertedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Log rows are keyed by their own autoincrement id, so one invoice can have
                    // any number of them.
                    table.PrimaryKey("PK_CurrencyConversionLog", x => x.Id);
                    // Restrict on SourceCurrencyId keeps a currency from being deleted while any
                    // log row names it as the source.
                    table.ForeignKey(
                        name: "FK_CurrencyConversionLog_Referenzwaehrung_SourceCurrencyId",
                        column: x => x.SourceCurrencyId,
                        principalTable: "Referenzwaehrung",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // The same rule applies to TargetCurrencyId. A currency that appears on either
                    // side of a logged conversion stays undeletable.
                    table.ForeignKey(
                        name: "FK_CurrencyConversionLog_Referenzwaehrung_TargetCurrencyId",
                        column: x => x.TargetCurrencyId,
                        principalTable: "Referenzwaehrung",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade means deleting a Rechnung deletes its conversion log rows with it.
                    // This only happens if no Restrict constraint blocks the delete first. For
                    // example, an invoice that still has a RechnKlient or RechnungEingabe row
                    // cannot be deleted, so its log rows stay as well.
                    table.ForeignKey(
                        name: "FK_CurrencyConversionLog_Rechnung_RechnungId",
                        column: x => x.RechnungId,
                        principalTable: "Rechnung",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // RechnKlient is a client-facing invoice derived from one Rechnung through the
            // required RechnungBasisId. It carries its own recipient address copy, a category from
            // KategorieKlientenRechnung, and totals in its own currency (the Waehrung columns)
            // with Kurs kept in the row. It must be created after Rechnung and
            // KategorieKlientenRechnung. SichtbarAbWann and the sending and paid dates are
            // nullable.
            migrationBuilder.CreateTable(
                name: "RechnKlient",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    RechnungBasisId = table.Column<int>(type: "INTEGER", nullable: false),
                    BasierendAufRechnung = table.Column<bool>(type: "INTEGER", nullable: false),
                    AnzeigenKlientenRechnung = table.Column<bool>(type: "INTEGER", nullable: false),
                    AnzeigeDetailkosten = table.Column<bool>(type: "INTEGER", nullable: false),
                    ReferenzKlient = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    KlientenNachname = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    KlientenVorname = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    MitarbeiterAn = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    EmailAn = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    AnFirma = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    AnTitel = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    AnVorname = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    AnNachname = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    AnStrasse = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                    AnPostfach = table.Column<string>(type: "TEXT", maxLength: 20, nullable: true),
                    AnPostleitzahl = table.Column<string>(type: "TEXT", maxLength: 10, nullable: true),
                    AnStadt = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    AnLand = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    AnUID = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    DatumErstellung = table.Column<DateTime>(type: "TEXT", nullable: false),
                    KategorieRechnungId = table.Column<int>(type: "INTEGER", nullable: false),
                    KategorieRechnungText = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    TextAnrede = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    TextGruss = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    WaehrungId = table.Column<int>(type: "INTEGER", nullable: false),
                    WaehrungZusatztext = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    WaehrungKurs = table.Column<decimal>(type: "TEXT", precision: 18, scale: 6, nullable: false),
                    TotalNettoWaehrung = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    TotalMwStWaehrung = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    TotalBetragWaehrung = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    TotalAbzugVonKlientWaehrung = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    TotalBruttoZuErstattenWaehrung = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    ErhaltenAnzahlungWaehrung = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    OffenerBetragWaehrung = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    AbschlagNettoWaehrung = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    AbschlagNettoMwStWaehrung = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    AbschlagNettoTotalWaehrung = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    AngezeigteWaehrungId = table.Column<int>(type: "INTEGER", nullable: false),
                    AngezeigteWaehrungZusatztext = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    AngezeigteWaehrungKurs = table.Column<decimal>(type: "TEXT", precision: 18, scale: 6, nullable: false),
                    SichtbarFuerKlient = table.Column<bool>(type: "INTEGER", nullable: false),
                    SichtbarAbWann = table.Column<DateTime>(type: "TEXT", nullable: true),
                    WebLink = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    StatusId = table.Column<int>(type: "INTEGER", nullable: false),
                    DatumLetzteMaSchnittstelle = table.Column<DateTime>(type: "TEXT", nullable: true),
                    TotalClientNetHc = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    TotalClientNet = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    TotalClientMwStKey = table.Column<decimal>(type: "TEXT", precision: 5, scale: 2, nullable: false),
                    TotalClientMwSt = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    TotalClientTot = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    TotalClientErhMwStKey = table.Column<decimal>(type: "TEXT", precision: 5, scale: 2, nullable: false),
                    TotalClientErhTot = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    Bemerkung = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    DatumInvoiceGeneriert = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DatumInvoiceAbgeschickt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ReferenceNumberInvoice = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    DatumPEPPOLAbgeschickt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ReferenceNumberPeppol = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    DatumZUGFeRDAbgeschickt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ReferenceNumberZUGFeRD = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    DatumInvoicePaid = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The RechnKlient key is the target of the cascading link in
                    // RechnKlientEingabe, which is why that table comes later.
                    table.PrimaryKey("PK_RechnKlient", x => x.Id);
                    // Restrict keeps a KategorieKlientenRechnung row in place while any client
                    // invoice uses it.
                    table.ForeignKey(
                        name: "FK_RechnKlient_KategorieKlientenRechnung_KategorieRechnungId",
                        column: x => x.KategorieRechnungId,
                        principalTable: "KategorieKlientenRechnung",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // AngezeigteWaehrungId is restricted like the matching column on Rechnung. The
                    // display currency of a client invoice must always exist.
                    table.ForeignKey(
                        name: "FK_RechnKlient_Referenzwaehrung_AngezeigteWaehrungId",
                        column: x => x.AngezeigteWaehrungId,
                        principalTable: "Referenzwaehrung",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // WaehrungId is the second constraint from this table to Referenzwaehrung.
                    // Both the currency and the display currency block deletion of the currency
                    // row.
                    table.ForeignKey(
                        name: "FK_RechnKlient_Referenzwaehrung_WaehrungId",
                        column: x => x.WaehrungId,
                        principalTable: "Referenzwaehrung",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Unlike the log tables, RechnKlient uses Restrict toward Rechnung. A base
                    // invoice with client invoices cannot be deleted until those client invoices
                    // are deleted.
                    table.ForeignKey(
                        name: "FK_RechnKlient_Rechnung_RechnungBasisId",
                        column: x => x.RechnungBasisId,
                        principalTable: "Rechnung",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // RechnungCorrectionLog records a correction against one position of an invoice.
            // PositionIndex is a required integer, and each row holds the original currency, the
            // old 18,2 amount, the new 18,2 amount, and the required AppliedAt time. Several rows
            // may exist for the same invoice and the same PositionIndex, since nothing makes them
            // unique.
            migrationBuilder.CreateTable(
                name: "RechnungCorrectionLog",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    OriginalRechnungId = table.Column<int>(type: "INTEGER", nullable: false),
                    PositionIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    OriginalCurrencyId = table.Column<int>(type: "INTEGER", nullable: false),
                    OriginalCurrencySurchargeText = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    OriginalBetragOrdCHF = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    NewBetragHC = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    AppliedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Rows are keyed by id only. The lookups by invoice, currency and time use the
                    // indexes created further down.
                    table.PrimaryKey("PK_RechnungCorrectionLog", x => x.Id);
                    // Restrict keeps the original currency of any correction from being deleted.
                    table.ForeignKey(
                        name: "FK_RechnungCorrectionLog_Referenzwaehrung_OriginalCurrencyId",
                        column: x => x.OriginalCurrencyId,
                        principalTable: "Referenzwaehrung",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade removes the correction rows when their invoice is deleted, the same
                    // way as CurrencyConversionLog. This is also subject to RechnKlient and
                    // RechnungEingabe blocking the invoice delete first.
                    table.ForeignKey(
                        name: "FK_RechnungCorrectionLog_Rechnung_OriginalRechnungId",
                        column: x => x.OriginalRechnungId,
                        principalTable: "Rechnung",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // RechnungEingabe holds the expense entries of one invoice. It stores three amount
            // sets: the plain Betrag columns, the Ord columns, and the Waehrung columns. It also
            // has a non-deductible split given both as amounts and as the 5,2 percentage
            // NichtAbziehbarerBetragProzent, client fee columns, and the 18,6
            // EingabeWaehrungsKurs. Every numeric and boolean column is required. Only the text
            // fields are nullable, apart from Datum and DatumNettoHonorarKlientBerechnetBisaufTag,
            // which are also required.
            migrationBuilder.CreateTable(
                name: "RechnungEingabe",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    RechnungBasisId = table.Column<int>(type: "INTEGER", nullable: false),
                    ReferenzLieferant = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    NameLieferant = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                    Datum = table.Column<DateTime>(type: "TEXT", nullable: false),
                    NetBetrag = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    MwStBetrag = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    BruttoBetrag = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    KategorieErstattungId = table.Column<int>(type: "INTEGER", nullable: false),
                    BuchhalterCode = table.Column<string>(type: "TEXT", maxLength: 50, nullable: true),
                    Bemerkung = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                    NetBetragOrd = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    MwStBetragOrd = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    BruttoBetragOrd = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    OriginalWaehrungId = table.Column<int>(type: "INTEGER", nullable: false),
                    OriginalWaehrungZusatztext = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                    HatBeleg = table.Column<bool>(type: "INTEGER", nullable: false),
                    NichtAbziehbarerBetrag = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    AbziehbarerBetrag = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    ManuelleNichtAbziehbarkeit = table.Column<bool>(type: "INTEGER", nullable: false),
                    NichtAbziehbarerBetragProzent = table.Column<decimal>(type: "TEXT", precision: 5, scale: 2, nullable: false),
                    PeriodenkontrollePassed = table.Column<bool>(type: "INTEGER", nullable: false),
                    NichtAbziehbareSteuerText = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                    NettoWaehrung = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    MwStWaehrung = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    BruttoWaehrung = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    NichtAbziehbarerBetragWaehrung = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    AbziehbarerBetragWaehrung = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    NettoHonorarKlient = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    NettoHonorarChargedKlient = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    NettoHonorarKlientHC = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    NettoHonorarKlientMwSt = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    NettoHonorarKlientTot = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    SortierOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    NettoHonorarKlientTotEingabewaehrung = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    EingabeWaehrungsKurs = table.Column<decimal>(type: "TEXT", precision: 18, scale: 6, nullable: false),
                    DatumNettoHonorarKlientBerechnetBisaufTag = table.Column<DateTime>(type: "TEXT", nullable: false),
                    AnzeigenNettoHonorarKlient = table.Column<bool>(type: "INTEGER", nullable: false),
                    IstNichtAbziehbar = table.Column<bool>(type: "INTEGER", nullable: false),
                    IstMietwagenMitPrivatanteil = table.Column<bool>(type: "INTEGER", nullable: false),
                    NichtAbziehbarkeitText = table.Column<string>(type: "TEXT", maxLength: 500, nullable: true),
                    BerVonKlientErhaltenMwStKey = table.Column<decimal>(type: "TEXT", precision: 5, scale: 2, nullable: false),
                    BerVonKlientErhaltenTot = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false)
                },
                constraints: table =>
                {
                    // The RechnungEingabe key is the second parent of RechnKlientEingabe, so this
                    // table has to exist before that link table is created.
                    table.PrimaryKey("PK_RechnungEingabe", x => x.Id);
                    // Restrict stops an expense category from being deleted while any entry uses
                    // it.
                    table.ForeignKey(
                        name: "FK_RechnungEingabe_KategorieErstattung_KategorieErstattungId",
                        column: x => x.KategorieErstattungId,
                        principalTable: "KategorieErstattung",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // OriginalWaehrungId is restricted like every other currency reference. An
                    // entry's original currency cannot be deleted.
                    table.ForeignKey(
                        name: "FK_RechnungEingabe_Referenzwaehrung_OriginalWaehrungId",
                        column: x => x.OriginalWaehrungId,
                        principalTable: "Referenzwaehrung",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Restrict toward Rechnung means an invoice with expense entries cannot be
                    // deleted. The entries have to be deleted first, and that in turn cascades to
                    // their RechnKlientEingabe links.
                    table.ForeignKey(
                        name: "FK_RechnungEingabe_Rechnung_RechnungBasisId",
                        column: x => x.RechnungBasisId,
                        principalTable: "Rechnung",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // RechnKlientEingabe links a client invoice to an expense entry and holds per-link fee
            // amounts, a 18,6 rate and a required calculation date. It is created last because it
            // depends on both RechnKlient and RechnungEingabe. The pair of ids has no unique
            // index, so the same entry can be linked to the same client invoice more than once.
            migrationBuilder.CreateTable(
                name: "RechnKlientEingabe",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    RechnKlientId = table.Column<int>(type: "INTEGER", nullable: false),
                    RechnungEingabeId = table.Column<int>(type: "INTEGER", nullable: false),
                    NettoHonorarKlient = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    NichtVerrechnetHonorarKunde = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    NettoHonorarKlientHC = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    NettoHonorarKlientMwSt = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    NettoHonorarKlientTot = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    SortierOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    NettoHonorarKlientTotEingabewaehrung = table.Column<decimal>(type: "TEXT", precision: 18, scale: 2, nullable: false),
                    EingabeWaehrungsKurs = table.Column<decimal>(type: "TEXT", precision: 18, scale: 6, nullable: false),
                    DatumNettoHonorarKlientBerechnetBisaufTag = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Each link has its own id. The pair of parent ids is indexed further down,
                    // but not as a key.
                    table.PrimaryKey("PK_RechnKlientEingabe", x => x.Id);
                    // Cascade means deleting a RechnKlient deletes all its link rows. It leaves
                    // the linked RechnungEingabe rows in place.
                    table.ForeignKey(
                        name: "FK_RechnKlientEingabe_RechnKlient_RechnKlientId",
                        column: x => x.RechnKlientId,
                        principalTable: "RechnKlient",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade applies from the expense entry side too, so a link row disappears
                    // when either parent is deleted. Deleting an entry that has three links
                    // removes exactly those three link rows.
                    table.ForeignKey(
                        name: "FK_RechnKlientEingabe_RechnungEingabe_RechnungEingabeId",
                        column: x => x.RechnungEingabeId,
                        principalTable: "RechnungEingabe",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes come after all tables because each one needs its table to exist. SQLite does
            // not index foreign key child columns by itself. Indexes like this one let a parent
            // delete check for Restrict or Cascade dependents, and let joins by BeraterId run
            // without scanning BankKonto.
            migrationBuilder.CreateIndex(
                name: "IX_BankKonto_BeraterId",
                table: "BankKonto",
                column: "BeraterId");

            // This index serves the Coaching to Berater constraint in the same way: a Berater
            // delete checks Coaching through it.
            migrationBuilder.CreateIndex(
                name: "IX_Coaching_BeraterId",
                table: "Coaching",
                column: "BeraterId");

            // The unique composite index makes a second row with the same CoachingId, Jahr and
            // Monat fail on insert or update. Because CoachingId is its first column, it also
            // serves the foreign key check, so CoachingMonat needs no separate CoachingId index.
            migrationBuilder.CreateIndex(
                name: "IX_CoachingMonat_CoachingId_Jahr_Monat",
                table: "CoachingMonat",
                columns: new[] { "CoachingId", "Jahr", "Monat" },
                unique: true);

            // This index on the required ConvertedAt timestamp lets filters and ordering by
            // conversion time use an index instead of a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_CurrencyConversionLog_ConvertedAt",
                table: "CurrencyConversionLog",
                column: "ConvertedAt");

            // Indexing RechnungId keeps the cascade from a deleted Rechnung, and lookups of an
            // invoice's log rows, from scanning the whole log.
            migrationBuilder.CreateIndex(
                name: "IX_CurrencyConversionLog_RechnungId",
                table: "CurrencyConversionLog",
                column: "RechnungId");

            // The source currency index supports the Restrict check when a Referenzwaehrung row is
            // deleted.
            migrationBuilder.CreateIndex(
                name: "IX_CurrencyConversionLog_SourceCurrencyId",
                table: "CurrencyConversionLog",
                column: "SourceCurrencyId");

            // The target currency index does the same for the second currency constraint of the
            // log table.
            migrationBuilder.CreateIndex(
                name: "IX_CurrencyConversionLog_TargetCurrencyId",
                table: "CurrencyConversionLog",
                column: "TargetCurrencyId");

            // This composite index is not unique, so two rates for the same pair and EffectiveDate
            // are both accepted. A query with equality on FromCurrencyId and ToCurrencyId and a
            // range or ordering on EffectiveDate can be answered from it. Its leading column also
            // covers the FromCurrencyId constraint.
            migrationBuilder.CreateIndex(
                name: "IX_CurrencyRate_FromCurrencyId_ToCurrencyId_EffectiveDate",
                table: "CurrencyRate",
                columns: new[] { "FromCurrencyId", "ToCurrencyId", "EffectiveDate" });

            // ToCurrencyId needs its own index, because a column that is second in a composite
            // index cannot be searched by itself efficiently.
            migrationBuilder.CreateIndex(
                name: "IX_CurrencyRate_ToCurrencyId",
                table: "CurrencyRate",
                column: "ToCurrencyId");

            // This index supports the display currency constraint on Rechnung when currencies are
            // deleted or joined.
            migrationBuilder.CreateIndex(
                name: "IX_Rechnung_AngezeigteWaehrungId",
                table: "Rechnung",
                column: "AngezeigteWaehrungId");

            // This index lets the self-reference check find invoices based on a given invoice when
            // that invoice is deleted. Rows with a NULL base are stored in the index but never
            // match.
            migrationBuilder.CreateIndex(
                name: "IX_Rechnung_BasierendAufRechnungId",
                table: "Rechnung",
                column: "BasierendAufRechnungId");

            // This index lets Berater deletes and per-Berater invoice queries find rows by
            // BeraterId quickly.
            migrationBuilder.CreateIndex(
                name: "IX_Rechnung_BeraterId",
                table: "Rechnung",
                column: "BeraterId");

            // DatumErstellung is the only indexed column of Rechnung that is not a foreign key. It
            // lets queries filter or sort invoices by creation date through the index.
            migrationBuilder.CreateIndex(
                name: "IX_Rechnung_DatumErstellung",
                table: "Rechnung",
                column: "DatumErstellung");

            // This index covers the EingabeWaehrungId constraint on Rechnung.
            migrationBuilder.CreateIndex(
                name: "IX_Rechnung_EingabeWaehrungId",
                table: "Rechnung",
                column: "EingabeWaehrungId");

            // This index covers the WaehrungId constraint, which completes the three currency
            // indexes on Rechnung.
            migrationBuilder.CreateIndex(
                name: "IX_Rechnung_WaehrungId",
                table: "Rechnung",
                column: "WaehrungId");

            // On RechnKlient, the display currency reference gets its own index, just as on
            // Rechnung.
            migrationBuilder.CreateIndex(
                name: "IX_RechnKlient_AngezeigteWaehrungId",
                table: "RechnKlient",
                column: "AngezeigteWaehrungId");

            // This index lets a KategorieKlientenRechnung delete check for client invoices that
            // use the category.
            migrationBuilder.CreateIndex(
                name: "IX_RechnKlient_KategorieRechnungId",
                table: "RechnKlient",
                column: "KategorieRechnungId");

            // This index lets a Rechnung delete and queries for one invoice's client invoices find
            // them by RechnungBasisId.
            migrationBuilder.CreateIndex(
                name: "IX_RechnKlient_RechnungBasisId",
                table: "RechnKlient",
                column: "RechnungBasisId");

            // This index covers the remaining currency constraint of RechnKlient.
            migrationBuilder.CreateIndex(
                name: "IX_RechnKlient_WaehrungId",
                table: "RechnKlient",
                column: "WaehrungId");

            // This index lets the cascade from RechnKlient find its link rows without a scan.
            migrationBuilder.CreateIndex(
                name: "IX_RechnKlientEingabe_RechnKlientId",
                table: "RechnKlientEingabe",
                column: "RechnKlientId");

            // This index does the same for the cascade from RechnungEingabe. Together with the
            // previous one, it covers both sides of the link table, but it does not make the pair
            // unique.
            migrationBuilder.CreateIndex(
                name: "IX_RechnKlientEingabe_RechnungEingabeId",
                table: "RechnKlientEingabe",
                column: "RechnungEingabeId");

            // This index lets filters and ordering of corrections by AppliedAt use the index.
            migrationBuilder.CreateIndex(
                name: "IX_RechnungCorrectionLog_AppliedAt",
                table: "RechnungCorrectionLog",
                column: "AppliedAt");

            // This index supports the Restrict check on the original currency of a correction.
            migrationBuilder.CreateIndex(
                name: "IX_RechnungCorrectionLog_OriginalCurrencyId",
                table: "RechnungCorrectionLog",
                column: "OriginalCurrencyId");

            // This index serves the cascade from Rechnung and lookups of all corrections for one
            // invoice.
            migrationBuilder.CreateIndex(
                name: "IX_RechnungCorrectionLog_OriginalRechnungId",
                table: "RechnungCorrectionLog",
                column: "OriginalRechnungId");

            // This index lets a KategorieErstattung delete find entries that still use the
            // category.
            migrationBuilder.CreateIndex(
                name: "IX_RechnungEingabe_KategorieErstattungId",
                table: "RechnungEingabe",
                column: "KategorieErstattungId");

            // This index covers the original currency constraint of RechnungEingabe.
            migrationBuilder.CreateIndex(
                name: "IX_RechnungEingabe_OriginalWaehrungId",
                table: "RechnungEingabe",
                column: "OriginalWaehrungId");

            // This index lets a Rechnung delete, and queries for one invoice's expense entries,
            // find them by RechnungBasisId. It is the last step of Up.
            migrationBuilder.CreateIndex(
                name: "IX_RechnungEingabe_RechnungBasisId",
                table: "RechnungEingabe",
                column: "RechnungBasisId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down runs the dependency order of Up in reverse, so no table is dropped while a
            // remaining table still references it. Dropping a table also removes its indexes, so
            // no separate index drops are needed. Every row in these tables is lost, and running
            // Up afterwards recreates them empty. BankKonto goes first because nothing references
            // it.
            migrationBuilder.DropTable(
                name: "BankKonto");

            // CoachingMonat has to go before Coaching, which it references.
            migrationBuilder.DropTable(
                name: "CoachingMonat");

            // The conversion log is dropped before Rechnung and Referenzwaehrung, both of which it
            // references.
            migrationBuilder.DropTable(
                name: "CurrencyConversionLog");

            // CurrencyRate references only Referenzwaehrung, so it just has to go before that
            // table.
            migrationBuilder.DropTable(
                name: "CurrencyRate");

            // MWSTKategorie has no constraints, so its place in this sequence is free.
            migrationBuilder.DropTable(
                name: "MWSTKategorie");

            // MWSTSatz likewise has no constraints, so its place is free as well.
            migrationBuilder.DropTable(
                name: "MWSTSatz");

            // The link table is dropped before both of its parents, RechnKlient and
            // RechnungEingabe.
            migrationBuilder.DropTable(
                name: "RechnKlientEingabe");

            // The correction log references Rechnung and Referenzwaehrung, so it must be gone
            // before either of them.
            migrationBuilder.DropTable(
                name: "RechnungCorrectionLog");

            // Coaching can go now that CoachingMonat is gone, and it must go before Berater.
            migrationBuilder.DropTable(
                name: "Coaching");

            // RechnKlient is dropped after its link rows' table and before Rechnung,
            // KategorieKlientenRechnung and Referenzwaehrung.
            migrationBuilder.DropTable(
                name: "RechnKlient");

            // RechnungEingabe follows the same rule: after the link table, and before Rechnung,
            // KategorieErstattung and Referenzwaehrung.
            migrationBuilder.DropTable(
                name: "RechnungEingabe");

            // No table still references KategorieKlientenRechnung at this point.
            migrationBuilder.DropTable(
                name: "KategorieKlientenRechnung");

            // With RechnungEingabe gone, KategorieErstattung has no dependents left.
            migrationBuilder.DropTable(
                name: "KategorieErstattung");

            // Rechnung goes once all five referencing tables are gone. Its self reference
            // disappears with it.
            migrationBuilder.DropTable(
                name: "Rechnung");

            // Referenzwaehrung goes once every table holding one of its eleven foreign keys has
            // been dropped.
            migrationBuilder.DropTable(
                name: "Referenzwaehrung");

            // Berater is dropped last because BankKonto, Coaching and Rechnung referenced it.
            // After this step, none of the sixteen tables remain.
            migrationBuilder.DropTable(
                name: "Berater");
        }
    }
}
