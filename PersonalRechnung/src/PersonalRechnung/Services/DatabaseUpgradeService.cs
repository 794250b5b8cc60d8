using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;
using PersonalRechnung.Data;

namespace PersonalRechnung.Services;

/// <summary>
/// Führt eine bestehende Datenbank auf den Stand des aktuellen Modells. Der Abgleich läuft
/// gegen das vorhandene Schema selbst:
/// <list type="bullet">
/// <item>fehlende Tabellen, Spalten und Indizes werden angelegt,</item>
/// <item>abweichende Zeichentypen werden unter SQL Server an das Modell angepasst,</item>
/// <item>Spalten, die das Modell nicht mehr kennt und die NOT NULL ohne Vorgabe sind, werden
///       unter SQLite entfernt bzw. unter SQL Server auf NULL-fähig gesetzt,</item>
/// <item>Index-Filter, die vom Modell abweichen, werden neu aufgebaut,</item>
/// <item>doppelt vergebene Nummern unter einem gefilterten eindeutigen Index werden vorher
///       eindeutig gemacht,</item>
/// <item>die Migrationshistorie wird auf die bekannten Migrationen gesetzt.</item>
/// </list>
/// Vor jeder Änderung wird die SQLite-Datei gesichert.
/// </summary>
public sealed class DatabaseUpgradeService
{
    /// <summary>
    /// Each PlanAsync and UpgradeAsync call creates its own context from this factory and disposes
    /// it at the end, so no context outlives a call.
    /// </summary>
    private readonly RechnungDbContextFactory _factory;
    /// <summary>
    /// Supplies the provider choice and, for SQLite only, the file path that UpgradeAsync copies
    /// before changing anything.
    /// </summary>
    private readonly IDatabaseProviderSettingsService _providerSettings;

    public DatabaseUpgradeService(RechnungDbContextFactory factory,
                                  IDatabaseProviderSettingsService providerSettings)
    {
        _factory = factory;
        _providerSettings = providerSettings;
    }

    /// <summary>Prüft die angebundene Datenbank, ohne etwas zu ändern.</summary>
    public async Task<DatabaseUpgradePlan> PlanAsync(CancellationToken ct = default)
    {
        try
        {
            // The path stays null for SQL Server, which is how UpgradeAsync later knows to skip
            // the file backup.
            var settings = await _providerSettings.LoadAsync(ct);
            string? pfad = settings.Provider == DatabaseProviderType.Sqlite
                ? _providerSettings.GetSqliteDbPath(settings) : null;

            await using var db = _factory.CreateDbContext();
            var schema = await LeseSchemaAsync(db, ct);
            // A database without any table counts as new: the plan then lists every known
            // migration for the history and an empty delta, because EnsureCreatedAsync builds the
            // whole schema.
            bool maengelGefunden = schema.Tabellen.Count == 0;
            var alleMigrationen = db.Database.GetMigrations().ToList();

            if (maengelGefunden)
            {
                return new DatabaseUpgradePlan(DatabaseUpgradeKind.NeuAngelegt, pfad,
                    alleMigrationen, Array.Empty<string>(), Array.Empty<string>(), LeeresDelta(),
                    "Keine Tabellen vorhanden - das Schema wird aus dem Modell angelegt.", Array.Empty<string>());
            }

            // Migration ids are compared ordinally (case-sensitive). veraltet holds recorded ids
            // the assembly no longer knows, sorted for a stable order; offen holds known ids that
            // are not recorded yet.
            var angewandt = (await db.Database.GetAppliedMigrationsAsync(ct)).ToHashSet(StringComparer.Ordinal);
            var bekannt = alleMigrationen.ToHashSet(StringComparer.Ordinal);
            var veraltet = angewandt.Where(id => !bekannt.Contains(id)).OrderBy(id => id, StringComparer.Ordinal).ToList();
            var offen = alleMigrationen.Where(m => !angewandt.Contains(m)).ToList();

            // Delta and repair are both computed from the same schema snapshot, so their findings
            // describe one state of the database.
            var delta = ErmittleDelta(db, schema);
            var reparatur = await ErmittleNummernReparaturAsync(db, schema, ct);
            if (reparatur.DoppelteWerte.Count > 0)
            {
                // The repair's findings are copied into the displayed delta with a
                // with-expression; the operations themselves stay in the repair result and are
                // rebuilt in UpgradeAsync.
                delta = delta with
                {
                    Anzeige = delta.Anzeige with { DoppelteNummern = reparatur.DoppelteWerte }
                };
            }
            // Schema differences are checked before history differences, so a database with both
            // gets AusgerichtetUndBaseline, which also replaces stale history entries.
            if (!delta.Anzeige.IstLeer)
            {
                string hinweis = Beschreibe(delta.Anzeige) + " werden ergänzt"
                    + (veraltet.Count > 0 ? $"; {veraltet.Count} veraltete Historienkennung(en) werden ersetzt." : ".");
                if (reparatur.DoppelteWerte.Count > 0)
                {
                    hinweis += $" {reparatur.DoppelteWerte.Count} doppelt vergebene Nummer(n) werden "
                        + "automatisch eindeutig gemacht (die zuerst vorhandene behält ihren Wert).";
                }
                return new DatabaseUpgradePlan(DatabaseUpgradeKind.AusgerichtetUndBaseline, pfad,
                    alleMigrationen, Array.Empty<string>(), veraltet, delta.Anzeige, hinweis, delta.Protokoll);
            }
            // Reached only when the schema matches: stale or missing history entries alone lead to
            // a history-only update.
            if (veraltet.Count > 0 || offen.Count > 0)
            {
                return new DatabaseUpgradePlan(DatabaseUpgradeKind.Aktualisiert, pfad,
                    alleMigrationen, Array.Empty<string>(), veraltet, delta.Anzeige,
                    "Schema ist aktuell; nur die Migrationshistorie wird nachgeführt.", delta.Protokoll);
            }
            // An up-to-date database gets empty migration lists, so nothing would be written even
            // if the plan were executed.
            return new DatabaseUpgradePlan(DatabaseUpgradeKind.Aktuell, pfad,
                Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), delta.Anzeige, null, delta.Protokoll);
        }
        catch (Exception e)
        {
            // Any exception while loading settings, connecting or reading the catalog becomes a
            // NichtMoeglich plan with the message as hint, so PlanAsync does not throw.
            return new DatabaseUpgradePlan(DatabaseUpgradeKind.NichtMoeglich, null,
                Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), LeeresDelta(), e.Message, Array.Empty<string>());
        }
    }

    /// <summary>Hebt die Datenbank an. SQLite-Datei wird vorher gesichert.</summary>
    public async Task<DatabaseUpgradeResult> UpgradeAsync(CancellationToken ct = default)
    {
        // The plan is computed on its own, already disposed context; the switch below recomputes
        // the operations on a fresh context rather than taking them from the plan.
        var plan = await PlanAsync(ct);
        // Nothing to change: the result carries only the plan, with no backup path and no
        // remaining-problems text.
        if (plan.Art is DatabaseUpgradeKind.Aktuell or DatabaseUpgradeKind.NichtMoeglich)
        {
            return new DatabaseUpgradeResult(plan, null, null);
        }

        string? sicherung = null;
        try
        {
            // A backup is made only when an SQLite path is known and the file exists; a new SQLite
            // database whose file is not there yet gets none.
            if (plan.DatenbankPfad != null && File.Exists(plan.DatenbankPfad))
            {
                // The copy happens before any context is created; if it throws, the catch below
                // reports the message and sicherung is still null.
                sicherung = ErstelleSicherung(plan.DatenbankPfad);
            }

            await using var db = _factory.CreateDbContext();
            switch (plan.Art)
            {
                case DatabaseUpgradeKind.NeuAngelegt:
                    // EnsureCreatedAsync builds the schema from the model; the baseline then
                    // records all known migrations so the history marks them as applied.
                    await db.Database.EnsureCreatedAsync(ct);
                    await TrageBaselineEinAsync(db, plan.MigrationenFuerHistorie, ct);
                    break;

                case DatabaseUpgradeKind.AusgerichtetUndBaseline:
                    // The schema is read again because the plan keeps only display lists, not the
                    // MigrationOperation objects needed here.
                    var schemaVorher = await LeseSchemaAsync(db, ct);
                    var delta = ErmittleDelta(db, schemaVorher);
                    var reparatur = await ErmittleNummernReparaturAsync(db, schemaVorher, ct);
                    // Repair updates are placed before the schema operations, so duplicate values
                    // are already unique when a filtered unique index is created in the same
                    // batch; the other way round, creating the index would fail on the duplicates.
                    var alleOperationen = new List<MigrationOperation>(reparatur.Operationen.Count + delta.FehlendeOperationen.Count);
                    alleOperationen.AddRange(reparatur.Operationen);
                    alleOperationen.AddRange(delta.FehlendeOperationen);
                    // With only history work left, no transaction is opened.
                    if (alleOperationen.Count > 0)
                    {
                        await WendeOperationenAnAsync(db, alleOperationen, ct);
                    }
                    // The repair log reaches the trace only here; the delta log travels with the
                    // plan.
                    foreach (string zeile in reparatur.Protokoll)
                    {
                        System.Diagnostics.Trace.WriteLine("[dbUpgrade] " + zeile);
                    }
                    // The history is rewritten only after the operations committed; if they throw,
                    // the history stays untouched.
                    await ErsetzeHistorieAsync(db, plan, ct);
                    break;

                // Only Aktualisiert reaches this branch, because Aktuell and NichtMoeglich
                // returned before the try block.
                default: // Aktualisiert
                    await ErsetzeHistorieAsync(db, plan, ct);
                    break;
            }

            // Verification pass: the same read, delta and repair steps as in planning, run against
            // the changed schema; whatever they still find becomes the rest text.
            var schemaNachher = await LeseSchemaAsync(db, ct);
            var nachher = ErmittleDelta(db, schemaNachher);
            var repNachher = await ErmittleNummernReparaturAsync(db, schemaNachher, ct);
            var restLaut = new List<string>();
            if (!nachher.Anzeige.IstLeer)
                restLaut.Add(Beschreibe(nachher.Anzeige));
            if (repNachher.DoppelteWerte.Count > 0)
                restLaut.Add($"{repNachher.DoppelteWerte.Count} doppelte Nummer(n)");
            // Example: one index still missing and two duplicates left give "Nach dem Upgrade
            // fehlen weiterhin: 1 Index(e), 2 doppelte Nummer(n)".
            string? rest = restLaut.Count == 0 ? null
                : "Nach dem Upgrade fehlen weiterhin: " + string.Join(", ", restLaut);

            // The counts logged here come from the plan, not from the operations actually run.
            System.Diagnostics.Trace.WriteLine($"[dbUpgrade] {plan.Art}: Sicherung={sicherung ?? "keine"}, "
                + $"Tabellen+{plan.Delta.FehlendeTabellen.Count}, Spalten+{plan.Delta.FehlendeSpalten.Count}, "
                + $"Indizes+{plan.Delta.FehlendeIndizes.Count}");
            return new DatabaseUpgradeResult(plan, sicherung, rest);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[dbUpgrade] fehlgeschlagen: {ex}");
            // On failure the message goes into the same slot as the rest text, and the backup
            // path, if one was made, is still returned.
            return new DatabaseUpgradeResult(plan, sicherung, ex.Message);
        }
    }

    /// <summary>
    /// Five empty lists in the order of SchemaDelta's constructor: tables, columns, indexes,
    /// changed columns, duplicate numbers.
    /// </summary>
    private static SchemaDelta LeeresDelta()
        => new SchemaDelta(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(),
                           Array.Empty<string>(), Array.Empty<string>());

    /// <summary>Ermittelt alle Abweichungen zwischen Modell und Datenbank samt der Operationen, die sie beheben.</summary>
    private static DeltaErgebnis ErmittleDelta(RechnungDbContext db, SchemaStand schema)
    {
        // Uses the design-time model, the same model that WendeOperationenAnAsync hands to the
        // migrations SQL generator.
        var relational = db.GetService<IDesignTimeModel>().Model.GetRelationalModel();
        var operationen = new List<MigrationOperation>();
        var fehlendeTabellen = new List<string>();
        var fehlendeSpalten = new List<string>();
        var fehlendeIndizes = new List<string>();
        var geaenderteSpalten = new List<string>();
        // The log opens with the connection's data source and the size of the schema snapshot, so
        // each later line can be matched to a database.
        var protokoll = new List<string>
        {
            "Datenquelle: " + db.Database.GetDbConnection().DataSource,
            $"Schema gelesen: {schema.Tabellen.Count} Tabellen, {schema.IndexFilter.Count} Indizes",
        };

        // 1. Tabellen, die völlig fehlen.
        foreach (var tabelle in relational.Tables.Where(t => !t.IsExcludedFromMigrations && !schema.HatTabelle(t.Name)))
        {
            // Tables created here are skipped by steps 2 to 4, which only look at tables present
            // in the snapshot; their indexes are still added by step 5, because BaueCreateTable
            // creates none.
            operationen.Add(BaueCreateTable(tabelle));
            fehlendeTabellen.Add(tabelle.Name);
            protokoll.Add($"{tabelle.Name}: Tabelle fehlt ({tabelle.Columns.Count()} Spalten)");
        }

        // 2. Fehlende Spalten - in der Spaltenfolge des Modells anlegen.
        foreach (var tabelle in relational.Tables.Where(t => !t.IsExcludedFromMigrations && schema.HatTabelle(t.Name)))
        {
            // Computed columns are left out; the remaining missing columns keep the model's column
            // order.
            var fehlende = tabelle.Columns.Where(c => c.ComputedColumnSql == null && !schema.HatSpalte(tabelle.Name, c.Name)).ToList();
            foreach (var spalte in fehlende)
            {
                operationen.Add(BaueAddColumn(tabelle, spalte));
                fehlendeSpalten.Add($"{tabelle.Name}.{spalte.Name}");
            }
            if (fehlende.Count > 0)
                protokoll.Add($"{tabelle.Name}: {fehlende.Count} fehlende Spalte(n)");
        }

        // 3. Abweichende Spaltentypen - nur Zeichentypen, nur unter SQL Server und nur,
        //    wenn der vorhandene Typ nicht zum Modell passt.
        if (!IstSqlite(db))
        foreach (var tabelle in relational.Tables.Where(t => !t.IsExcludedFromMigrations && schema.HatTabelle(t.Name)))
        {
            foreach (var spalte in tabelle.Columns)
            {
                if (spalte.ComputedColumnSql != null || !schema.HatSpalte(tabelle.Name, spalte.Name))
                    continue;
                string? dbTyp = schema.TypVon(tabelle.Name, spalte.Name);
                // Both the database type and the model's store type must be character types;
                // numeric or date mismatches are left alone.
                if (!(SpaltentypVergleich.IstZeichenTyp(dbTyp) && SpaltentypVergleich.IstZeichenTyp(spalte.StoreType)))
                    continue;
                // Matching types are skipped, so only real mismatches produce an
                // AlterColumnOperation.
                if (SpaltentypVergleich.Passt(spalte.StoreType, dbTyp!))
                    continue;
                // The database type is passed on so that the operation's old state describes the
                // column as it is now.
                operationen.Add(BaueAlterColumn(tabelle, spalte, dbTyp!));
                geaenderteSpalten.Add($"{tabelle.Name}.{spalte.Name}");
                protokoll.Add($"{tabelle.Name}.{spalte.Name}: Typ angepasst ({dbTyp} -> {spalte.StoreType})");
            }
        }

        var sql = db.GetService<ISqlGenerationHelper>();

        // 4. Spalten, die das Modell nicht mehr kennt und die NOT NULL ohne Vorgabe sind, würden
        //    INSERTs scheitern lassen: unter SQLite werden sie entfernt (sofern nicht indiziert),
        //    unter SQL Server wird NULL erlaubt.
        foreach (var tabelle in relational.Tables.Where(t => !t.IsExcludedFromMigrations && schema.HatTabelle(t.Name)))
        {
            // Compared case-insensitively, matching the OrdinalIgnoreCase dictionaries in
            // SchemaStand.
            var imModell = tabelle.Columns.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only columns the database reports as NOT NULL without a default are candidates;
            // sorting gives a stable order of operations and log lines.
            foreach (var spalte in schema.SpaltenOhneVorgabe(tabelle.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            {
                if (imModell.Contains(spalte))
                    continue;
                if (IstSqlite(db))
                {
                    // An indexed column is left in place and only logged; no operation is added
                    // for it.
                    if (schema.IstIndiziert(tabelle.Name, spalte))
                    {
                        protokoll.Add($"{tabelle.Name}.{spalte}: nicht mehr im Modell, aber indiziert - bleibt stehen");
                    }
                    else
                    {
                        // Written as raw SQL with both identifiers quoted by the provider's
                        // DelimitIdentifier.
                        operationen.Add(new SqlOperation
                        {
                            Sql = "ALTER TABLE " + sql.DelimitIdentifier(tabelle.Name) + " "
                                + "DROP COLUMN " + sql.DelimitIdentifier(spalte) + ";",
                        });
                        geaenderteSpalten.Add($"{tabelle.Name}.{spalte}");
                        protokoll.Add($"{tabelle.Name}.{spalte}: Spalte nicht mehr im Modell, wird entfernt (INSERT-Schutz)");
                    }
                }
                else
                {
                    // The stored type may be missing from the snapshot; BaueLockereSpalte then
                    // uses its own fallback type.
                    operationen.Add(BaueLockereSpalte(tabelle, spalte, schema.TypVon(tabelle.Name, spalte)));
                    geaenderteSpalten.Add($"{tabelle.Name}.{spalte}");
                    protokoll.Add($"{tabelle.Name}.{spalte}: Spalte nicht mehr im Modell, NULL wird erlaubt (INSERT-Schutz)");
                }
            }
        }

        // 5. Indizes: fehlende anlegen, Index-Filter an das Modell angleichen.
        foreach (var tabelle in relational.Tables.Where(t => !t.IsExcludedFromMigrations))
        {
            // Unnamed indexes are skipped, because the snapshot can only be searched by index
            // name.
            foreach (var index in tabelle.Indexes.Where(i => i.Name != null))
            {
                // The lookup is by name alone, across all tables, since IndexFilter is keyed only
                // by index name.
                if (!schema.HatIndex(index.Name!))
                {
                    operationen.Add(BaueCreateIndex(tabelle, index));
                    fehlendeIndizes.Add(index.Name!);
                    protokoll.Add(index.Name! + ": Index fehlt");
                }
                else if (!FilterPasst(index.Filter, schema.FilterVon(index.Name!)))
                {
                    // The drop comes before the create in the list, because the rebuilt index
                    // keeps the same name.
                    operationen.Add(new DropIndexOperation { Table = tabelle.Name, Schema = tabelle.Schema, Name = index.Name! });
                    operationen.Add(BaueCreateIndex(tabelle, index));
                    // Rebuilt indexes are counted with the missing ones, so the displayed index
                    // count includes both.
                    fehlendeIndizes.Add(index.Name!);
                    protokoll.Add(index.Name! + ": Filter angepasst (Index neu aufgebaut)");
                }
            }
        }

        // The duplicate list is left empty here; PlanAsync fills it from the repair result.
        return new DeltaErgebnis(new SchemaDelta(fehlendeTabellen, fehlendeSpalten, fehlendeIndizes, geaenderteSpalten, Array.Empty<string>()),
                                 operationen, protokoll);
    }

    /// <summary>
    /// Columns are given by their store names; the unique flag and the filter text are passed on
    /// unchanged from the model.
    /// </summary>
    private static CreateIndexOperation BaueCreateIndex(ITable tabelle, ITableIndex index)
    {
        return new CreateIndexOperation
        {
            Table = tabelle.Name,
            Schema = tabelle.Schema,
            Name = index.Name!,
            Columns = index.Columns.Select(c => c.Name).ToArray(),
            IsUnique = index.IsUnique,
            Filter = index.Filter,
        };
    }

    /// <summary>
    /// CREATE TABLE aus dem Modell: Spalten in Modellreihenfolge samt Vorgaben, Primärschlüssel
    /// und Fremdschlüssel.
    /// </summary>
    private static CreateTableOperation BaueCreateTable(ITable tabelle)
    {
        var operation = new CreateTableOperation
        {
            Name = tabelle.Name,
            Schema = tabelle.Schema,
        };
        // Unlike step 2 of ErmittleDelta, every column goes in, computed ones included.
        foreach (var spalte in tabelle.Columns)
        {
            operation.Columns.Add(BaueColumnOperation(tabelle, spalte));
        }

        // A keyless table gets no primary key operation; otherwise name and columns come from the
        // model.
        if (tabelle.PrimaryKey is { } schluessel)
        {
            operation.PrimaryKey = new AddPrimaryKeyOperation
            {
                Table = tabelle.Name,
                Schema = tabelle.Schema,
                Name = schluessel.Name,
                Columns = schluessel.Columns.Select(c => c.Name).ToArray(),
            };
        }

        foreach (var fk in tabelle.ForeignKeyConstraints)
        {
            // Foreign keys are part of CREATE TABLE, with the delete behaviour taken from the
            // model.
            operation.ForeignKeys.Add(new AddForeignKeyOperation
            {
                Table = tabelle.Name,
                Schema = tabelle.Schema,
                Name = fk.Name,
                Columns = fk.Columns.Select(c => c.Name).ToArray(),
                PrincipalTable = fk.PrincipalTable.Name,
                PrincipalSchema = fk.PrincipalTable.Schema,
                PrincipalColumns = fk.PrincipalColumns.Select(c => c.Name).ToArray(),
                OnDelete = fk.OnDeleteAction,
            });
        }

        return operation;
    }

    /// <summary>
    /// Die Spalten-Operation mitsamt einer Pflicht-Vorgabe, weil eine NOT-NULL-Spalte in einen
    /// bestehenden Datenstand eingebaut wird.
    /// </summary>
    private static AddColumnOperation BaueAddColumn(ITable tabelle, IColumn spalte)
    {
        // Example: a required int column with no default in the model gets DefaultValue 0 through
        // Vorgabewert, so existing rows receive 0.
        var operation = BaueColumnOperation(tabelle, spalte);
        // Bestehende Zeilen brauchen für eine NOT-NULL-Spalte ohne Vorgabe einen Wert.
        if (!operation.IsNullable && operation.DefaultValue == null && operation.DefaultValueSql == null)
        {
            operation.DefaultValue = Vorgabewert(operation.ClrType);
        }
        return operation;
    }

    private static AddColumnOperation BaueColumnOperation(ITable tabelle, IColumn spalte)
    {
        // Copies every facet of the model column; BaueAddColumn and BaueCreateTable both build on
        // it.
        return new AddColumnOperation
        {
            Name = spalte.Name,
            Table = tabelle.Name,
            Schema = tabelle.Schema,
            ColumnType = spalte.StoreType,
            IsNullable = spalte.IsNullable,
            ClrType = ErmittleSpeicherClrTyp(spalte),
            MaxLength = spalte.MaxLength,
            Precision = spalte.Precision,
            Scale = spalte.Scale,
            IsUnicode = spalte.IsUnicode,
            IsFixedLength = spalte.IsFixedLength,
            DefaultValue = spalte.DefaultValue,
            DefaultValueSql = spalte.DefaultValueSql,
            ComputedColumnSql = spalte.ComputedColumnSql,
            IsStored = spalte.IsStored,
            Collation = spalte.Collation,
            Comment = spalte.Comment,
        };
    }

    /// <summary>
    /// Anpassung eines Spaltentyps auf den Typ des Modells. Der Alt-Zustand trägt den in der
    /// Datenbank gemeldeten Typ samt daraus abgeleiteter Länge und Unicode-Angabe.
    /// </summary>
    private static AlterColumnOperation BaueAlterColumn(ITable tabelle, IColumn spalte, string dbTyp)
    {
        // New state: exactly the model column's facets.
        var operation = new AlterColumnOperation
        {
            Name = spalte.Name,
            Table = tabelle.Name,
            Schema = tabelle.Schema,
            ColumnType = spalte.StoreType,
            IsNullable = spalte.IsNullable,
            ClrType = ErmittleSpeicherClrTyp(spalte),
            MaxLength = spalte.MaxLength,
            Precision = spalte.Precision,
            Scale = spalte.Scale,
            IsUnicode = spalte.IsUnicode,
            IsFixedLength = spalte.IsFixedLength,
            DefaultValue = spalte.DefaultValue,
            DefaultValueSql = spalte.DefaultValueSql,
            Collation = spalte.Collation,
            Comment = spalte.Comment,
        };
        // The old state copies the new one except for the type, plus length and Unicode, which are
        // derived from the database type when SpaltentypVergleich can read them and otherwise
        // taken from the model, so the generator sees only a type change.
        operation.OldColumn = new AlterColumnOperation
        {
            Name = operation.Name,
            Table = operation.Table,
            Schema = operation.Schema,
            ColumnType = dbTyp,
            IsNullable = operation.IsNullable,
            ClrType = operation.ClrType,
            MaxLength = SpaltentypVergleich.LaengeAusTyp(dbTyp) ?? operation.MaxLength,
            Precision = operation.Precision,
            Scale = operation.Scale,
            IsUnicode = SpaltentypVergleich.IstUnicodeTyp(dbTyp) ?? operation.IsUnicode,
            IsFixedLength = operation.IsFixedLength,
            DefaultValue = operation.DefaultValue,
            DefaultValueSql = operation.DefaultValueSql,
            Collation = operation.Collation,
            Comment = operation.Comment,
        };
        return operation;
    }

    /// <summary>
    /// Macht eine nicht mehr im Modell geführte NOT-NULL-Spalte NULL-fähig, damit INSERTs,
    /// die sie nicht nennen, nicht scheitern.
    /// </summary>
    private static AlterColumnOperation BaueLockereSpalte(ITable tabelle, string spalte, string? dbTyp)
    {
        // A missing or blank stored type falls back to nvarchar(max).
        string typ = string.IsNullOrWhiteSpace(dbTyp) ? "nvarchar(max)" : dbTyp;
        var clr = SpaltentypVergleich.ClrTypAusStoreType(typ) ?? typeof(string);
        int? laenge = SpaltentypVergleich.LaengeAusTyp(typ);
        bool? unicode = SpaltentypVergleich.IstUnicodeTyp(typ);
        // Old and new state differ only in IsNullable, so the generated ALTER changes nullability
        // and keeps the stored type.
        return new AlterColumnOperation
        {
            Name = spalte,
            Table = tabelle.Name,
            Schema = tabelle.Schema,
            ColumnType = typ,
            IsNullable = true,
            ClrType = clr,
            MaxLength = laenge,
            IsUnicode = unicode,
            OldColumn = new AlterColumnOperation
            {
                Name = spalte,
                Table = tabelle.Name,
                Schema = tabelle.Schema,
                ColumnType = typ,
                IsNullable = false,
                ClrType = clr,
                MaxLength = laenge,
                IsUnicode = unicode,
            },
        };
    }

    /// <summary>
    /// CLR-Typ, mit dem die Spalte gespeichert wird: der Provider-Typ eines Wertkonverters,
    /// sonst der Typ der Eigenschaft.
    /// </summary>
    private static System.Type ErmittleSpeicherClrTyp(IColumn spalte)
    {
        // The first property mapping decides, and the loop returns on its first pass; a column
        // with several mapped properties uses only the first one.
        foreach (var mapping in spalte.PropertyMappings)
        {
            var property = mapping.Property;
            var converter = property.GetValueConverter();
            // With a value converter the provider type counts; example: an enum stored as text
            // through a converter yields string.
            return converter?.ProviderClrType ?? property.ClrType;
        }
        // A column without any property mapping is treated as text.
        return typeof(string);
    }

    /// <summary>
    /// Vorgabe für eine NOT-NULL-Spalte, die in bestehende Zeilen eingebaut wird: leerer Guid,
    /// leerer String, ein fester Datumswert, sonst der Standardwert des Typs.
    /// </summary>
    private static object? Vorgabewert(Type clrTyp)
    {
        // Nullable types are unwrapped first, so int? yields 0 instead of null.
        var typ = Nullable.GetUnderlyingType(clrTyp) ?? clrTyp;
        if (typ == typeof(bool)) return false;
        if (typ == typeof(string)) return string.Empty;
        if (typ == typeof(Guid)) return Guid.Empty;
        if (typ == typeof(DateTime)) return new DateTime(1970, 1, 1);
        if (typ == typeof(DateTimeOffset)) return new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
        if (typ == typeof(DateOnly)) return new DateOnly(1970, 1, 1);
        // An enum gets zero of its underlying type; example: an enum based on byte yields (byte)0,
        // the stored numeric value.
        if (typ.IsEnum) return Convert.ChangeType(0, Enum.GetUnderlyingType(typ));
        if (typ == typeof(decimal)) return 0m;
        if (typ == typeof(double)) return 0.0;
        if (typ == typeof(float)) return 0f;
        if (typ == typeof(byte[])) return Array.Empty<byte>();
        // Other value types, such as int or long, get their default instance through Activator.
        if (typ.IsValueType) return Activator.CreateInstance(typ);
        // Reference types not listed above get an empty string.
        return string.Empty;
    }

    /// <summary>
    /// Erzeugt das SQL der Operationen über den Migrations-Generator von EF Core und führt es
    /// in einer Transaktion auf der bestehenden Verbindung aus.
    /// </summary>
    private static async Task WendeOperationenAnAsync(RechnungDbContext db, IReadOnlyList<MigrationOperation> operationen, CancellationToken ct)
    {
        var generator = db.GetService<IMigrationsSqlGenerator>();
        var model = db.GetService<IDesignTimeModel>().Model;
        // The generator returns commands in the order of the operation list, which keeps the
        // repair updates ahead of the schema changes.
        var befehle = generator.Generate(operationen, model);

        // All commands share one transaction, so a failing command undoes the repair updates and
        // the schema changes together.
        await using var transaktion = await db.Database.BeginTransactionAsync(ct);
        try
        {
            foreach (var befehl in befehle)
            {
                // Generated commands with no text are skipped instead of being executed.
                if (string.IsNullOrWhiteSpace(befehl.CommandText))
                    continue;
                await using var kommando = db.Database.GetDbConnection().CreateCommand();
                // The command comes from the raw connection, so it has to be enlisted in the EF
                // transaction explicitly.
                kommando.Transaction = transaktion.GetDbTransaction();
                kommando.CommandText = befehl.CommandText;
                await kommando.ExecuteNonQueryAsync(ct);
            }
            await transaktion.CommitAsync(ct);
        }
        catch
        {
            // The exception is rethrown after the rollback, so UpgradeAsync's catch reports it.
            await transaktion.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Entfernt die veralteten Historienkennungen und trägt danach die aktuellen ein.
    /// </summary>
    private static async Task ErsetzeHistorieAsync(RechnungDbContext db, DatabaseUpgradePlan plan, CancellationToken ct)
    {
        // Stale ids are deleted first, then the current ones are inserted; inserting skips ids
        // that already exist.
        if (plan.VeralteteHistorieEintraege.Count > 0)
        {
            await LoescheHistorieEintraegeAsync(db, plan.VeralteteHistorieEintraege, ct);
        }
        await TrageBaselineEinAsync(db, plan.MigrationenFuerHistorie, ct);
    }

    private static async Task LoescheHistorieEintraegeAsync(RechnungDbContext db,
                                                            IReadOnlyList<string> migrationen, CancellationToken ct)
    {
        // Reuses the context's connection and closes it afterwards only if it was closed before.
        await using var zugriff = new VerbindungsZugriff(db);
        await zugriff.OeffneAsync(ct);
        foreach (var migration in migrationen)
        {
            // A new parameterized DELETE is created for each stale id; an id that is not recorded
            // simply deletes nothing.
            var befehl = zugriff.Connection.CreateCommand();
            await using var _ = befehl;
            befehl.CommandText = "DELETE FROM \"__EFMigrationsHistory\" WHERE \"MigrationId\" = @id";
            FügeParameter(befehl, "@id", migration);
            await befehl.ExecuteNonQueryAsync(ct);
        }
    }

    /// <summary>
    /// Trägt die Migrationen in <c>__EFMigrationsHistory</c> ein, falls noch nicht vorhanden,
    /// und legt die Tabelle zuvor an.
    /// </summary>
    private static async Task TrageBaselineEinAsync(RechnungDbContext db, IReadOnlyList<string> migrationen, CancellationToken ct)
    {
        // An empty list returns before anything is created, so this method does not even create
        // the history table then.
        if (migrationen.Count == 0) return;

        bool istSqlite = IstSqlite(db);
        // ProductVersion is the EF Core assembly version as a string, with a fixed fallback text
        // when the assembly reports none.
        string version = typeof(DbContext).Assembly.GetName().Version?.ToString() ?? "10.0.0";

        await using var zugriff = new VerbindungsZugriff(db);
        await zugriff.OeffneAsync(ct);

        var historie = zugriff.Connection.CreateCommand();
        await using (historie)
        {
            // The history table is created only if it does not exist yet, in each provider's own
            // syntax; SQL Server checks OBJECT_ID first.
            historie.CommandText = istSqlite
                ? "CREATE TABLE IF NOT EXISTS \"__EFMigrationsHistory\" (\"MigrationId\" TEXT NOT NULL CONSTRAINT \"PK___EFMigrationsHistory\" PRIMARY KEY, \"ProductVersion\" TEXT NOT NULL)"
                : "IF OBJECT_ID(N'[__EFMigrationsHistory]') IS NULL BEGIN CREATE TABLE [__EFMigrationsHistory] ([MigrationId] nvarchar(150) NOT NULL CONSTRAINT [PK___EFMigrationsHistory] PRIMARY KEY, [ProductVersion] nvarchar(32) NOT NULL) END";
            await historie.ExecuteNonQueryAsync(ct);
        }

        foreach (var migration in migrationen)
        {
            // Checking each id before inserting makes repeated runs harmless: ids already recorded
            // are not inserted again.
            if (await HistorieEintragVorhandenAsync(zugriff.Connection, migration, ct))
                continue;
            var einfügen = zugriff.Connection.CreateCommand();
            await using var _ = einfügen;
            einfügen.CommandText = "INSERT INTO \"__EFMigrationsHistory\" (\"MigrationId\", \"ProductVersion\") VALUES (@id, @version)";
            FügeParameter(einfügen, "@id", migration);
            FügeParameter(einfügen, "@version", version);
            await einfügen.ExecuteNonQueryAsync(ct);
        }
    }

    private static async Task<bool> HistorieEintragVorhandenAsync(DbConnection verbindung, string migration, CancellationToken ct)
    {
        var befehl = verbindung.CreateCommand();
        await using var _ = befehl;
        befehl.CommandText = "SELECT COUNT(*) FROM \"__EFMigrationsHistory\" WHERE \"MigrationId\" = @id";
        FügeParameter(befehl, "@id", migration);
        var wert = await befehl.ExecuteScalarAsync(ct);
        // The provider may return the count as int or long; Convert.ToInt64 handles both, and a
        // null result counts as absent.
        return wert != null && Convert.ToInt64(wert) > 0;
    }

    /// <summary>Tabellen, Spalten (+Typ, NOT NULL ohne Vorgabe), Indizes samt Filter und die
    /// indizierten Spalten aus der Datenbank (sqlite_master / pragma_table_info bzw.
    /// INFORMATION_SCHEMA und sys.indexes).</summary>
    private static async Task<SchemaStand> LeseSchemaAsync(RechnungDbContext db, CancellationToken ct)
    {
        bool istSqlite = IstSqlite(db);
        // Every lookup is case-insensitive; column types and indexed columns use keys of the form
        // "Tabelle.Spalte".
        var tabellen = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var indizes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var spaltentypen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var pflichtspalten = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var indizierteSpalten = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        await using var zugriff = new VerbindungsZugriff(db);
        await zugriff.OeffneAsync(ct);

        // Table names are collected and the reader is closed before the per-table commands run on
        // the same connection.
        var tabellenNamen = new List<string>();
        await using (var kommando = zugriff.Connection.CreateCommand())
        {
            kommando.CommandText = istSqlite
                ? "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'"
                : "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE'";
            await using var leser = await kommando.ExecuteReaderAsync(ct);
            while (await leser.ReadAsync(ct))
                tabellenNamen.Add(leser.GetString(0));
        }

        foreach (var tabelle in tabellenNamen)
        {
            var spalten = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var pflicht = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using (var kommando = zugriff.Connection.CreateCommand())
            {
                // SQLite takes the table name as a literal with single quotes doubled; SQL Server
                // gets it as a parameter. The columns are read by position: SQLite gives name,
                // type, notnull, dflt_value, and SQL Server gives name, DATA_TYPE, length,
                // IS_NULLABLE, COLUMN_DEFAULT, precision, scale.
                kommando.CommandText = istSqlite
                    ? "SELECT name, type, \"notnull\", dflt_value FROM pragma_table_info('" + tabelle.Replace("'", "''") + "')"
                    : "SELECT COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, IS_NULLABLE, COLUMN_DEFAULT, NUMERIC_PRECISION, NUMERIC_SCALE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @tabelle";
                if (!istSqlite)
                    FügeParameter(kommando, "@tabelle", tabelle);
                await using var leser = await kommando.ExecuteReaderAsync(ct);
                while (await leser.ReadAsync(ct))
                {
                    var spalte = leser.GetString(0);
                    spalten.Add(spalte);
                    // SQLite keeps the declared type text as it is; SQL Server's type is rebuilt
                    // from its parts by BaueSqlServerTyp.
                    spaltentypen[tabelle + "." + spalte] = istSqlite
                        ? (leser.IsDBNull(1) ? string.Empty : leser.GetString(1))
                        : BaueSqlServerTyp(leser);
                    // SQLite reports notnull as 0 or 1; SQL Server reports IS_NULLABLE as YES or
                    // NO.
                    bool notNull = istSqlite
                        ? !leser.IsDBNull(2) && Convert.ToInt64(leser.GetValue(2)) != 0
                        : !leser.IsDBNull(3) && string.Equals(leser.GetString(3), "NO", StringComparison.OrdinalIgnoreCase);
                    // Eine Vorgabe liegt vor, wenn die Datenbank einen Default-Ausdruck meldet.
                    bool hatVorgabe;
                    if (istSqlite)
                        hatVorgabe = !leser.IsDBNull(3);
                    else
                        hatVorgabe = !leser.IsDBNull(4);
                    // Only NOT NULL columns without a default are recorded; step 4 of
                    // ErmittleDelta relies on this list.
                    if (notNull && !hatVorgabe) pflicht.Add(spalte);
                }
            }
            tabellen[tabelle] = spalten;
            pflichtspalten[tabelle] = pflicht;

            // The set of indexed columns is filled only for SQLite; step 4 consults it only there.
            if (istSqlite)
            {
                var indizesTabelle = new List<string>();
                await using (var kommando = zugriff.Connection.CreateCommand())
                {
                    kommando.CommandText = "SELECT name FROM pragma_index_list('" + tabelle.Replace("'", "''") + "')";
                    await using var leser = await kommando.ExecuteReaderAsync(ct);
                    while (await leser.ReadAsync(ct))
                        indizesTabelle.Add(leser.GetString(0));
                }
                foreach (var indexName in indizesTabelle)
                {
                    await using var kommando = zugriff.Connection.CreateCommand();
                    kommando.CommandText = "SELECT name FROM pragma_index_info('" + indexName.Replace("'", "''") + "')";
                    await using var leser = await kommando.ExecuteReaderAsync(ct);
                    while (await leser.ReadAsync(ct))
                        indizierteSpalten.Add(tabelle + "." + leser.GetString(0));
                }
            }
        }

        await using (var kommando = zugriff.Connection.CreateCommand())
        {
            // SQLite's sql column holds the whole CREATE INDEX text and is reduced to its WHERE
            // part; SQL Server already delivers filter_definition.
            kommando.CommandText = istSqlite
                ? "SELECT name, sql FROM sqlite_master WHERE type = 'index' AND name NOT LIKE 'sqlite_%'"
                : "SELECT i.name, i.filter_definition FROM sys.indexes i WHERE i.name IS NOT NULL";
            await using var leser = await kommando.ExecuteReaderAsync(ct);
            while (await leser.ReadAsync(ct))
            {
                var name = leser.GetString(0);
                var definition = leser.IsDBNull(1) ? null : leser.GetString(1);
                // Indexes without a filter are stored with a null value, so HatIndex still finds
                // them.
                indizes[name] = FilterAusIndexDefinition(definition, istSqlite);
            }
        }

        return new SchemaStand(tabellen, indizes, spaltentypen, pflichtspalten, indizierteSpalten);
    }

    /// <summary>Setzt den SQL-Server-Typ aus DATA_TYPE und CHARACTER_MAXIMUM_LENGTH zusammen.</summary>
    private static string BaueSqlServerTyp(DbDataReader leser)
    {
        // Examples: nvarchar with length 100 gives "nvarchar(100)", length -1 gives
        // "nvarchar(max)", decimal with precision 18 and scale 2 gives "decimal(18,2)", and int
        // without a length stays "int".
        string typ = leser.IsDBNull(1) ? string.Empty : leser.GetString(1);
        if ((string.Equals(typ, "decimal", StringComparison.OrdinalIgnoreCase) || string.Equals(typ, "numeric", StringComparison.OrdinalIgnoreCase))
            && !leser.IsDBNull(5) && !leser.IsDBNull(6))
            return $"{typ}({Convert.ToInt32(leser.GetValue(5))},{Convert.ToInt32(leser.GetValue(6))})";
        if (leser.IsDBNull(2))
            return typ;
        int laenge = Convert.ToInt32(leser.GetValue(2));
        return laenge >= 0 ? $"{typ}({laenge})" : typ + "(max)";
    }

    /// <summary>
    /// Sucht für gefilterte eindeutige Indizes, die noch fehlen oder abweichen, doppelt vergebene
    /// Werte und erzeugt Aktualisierungen, die sie eindeutig machen (die zuerst vorhandene Zeile
    /// behält ihren Wert).
    /// </summary>
    private static async Task<NummernReparatur> ErmittleNummernReparaturAsync(RechnungDbContext db,
                                                                              SchemaStand schema,
                                                                              CancellationToken ct)
    {
        var operationen = new List<MigrationOperation>();
        var doppelte = new List<string>();
        var protokoll = new List<string>();
        var modell = db.GetService<IDesignTimeModel>().Model.GetRelationalModel();
        var sql = db.GetService<ISqlGenerationHelper>();
        // The provider's mapping for string, used to write every value in the generated UPDATE
        // statements as a string literal.
        var textTyp = db.GetService<IRelationalTypeMappingSource>().FindMapping(typeof(string));

        string Literal(string wert) => textTyp!.GenerateSqlLiteral(wert);

        await using var zugriff = new VerbindungsZugriff(db);
        await zugriff.OeffneAsync(ct);
        foreach (var tabelle in modell.Tables.Where(t => !t.IsExcludedFromMigrations && schema.HatTabelle(t.Name)))
        {
            var schluessel = tabelle.PrimaryKey;
            // Only tables with a single-column primary key are handled, because each UPDATE picks
            // its row by that one key value.
            if (schluessel == null || schluessel.Columns.Count != 1)
                continue;

            // Only unique indexes on one column with a name and a filter are checked for duplicate
            // values.
            foreach (var index in tabelle.Indexes.Where(i => i.IsUnique && i.Filter != null && i.Name != null && i.Columns.Count == 1))
            {
                // An index that already exists with the model's filter is skipped, since it
                // already enforces uniqueness in the database.
                if (schema.HatIndex(index.Name!) && FilterPasst(index.Filter, schema.FilterVon(index.Name!)))
                    continue;
                // If the indexed column does not exist yet, there are no values to check.
                if (!schema.HatSpalte(tabelle.Name, index.Columns[0].Name))
                    continue;

                string spalteSql = sql.DelimitIdentifier(index.Columns[0].Name);
                string tabelleSql = sql.DelimitIdentifier(tabelle.Name, tabelle.Schema);
                string schluesselSql = sql.DelimitIdentifier(schluessel.Columns[0].Name);
                // Ohne Längenangabe im Modell gilt die Schlüsselbreite von 450 Zeichen.
                int maxLaenge = index.Columns[0].MaxLength ?? 450;
                // belegt collects every non-empty value read, case-insensitively, so generated
                // replacements avoid all existing values and all earlier replacements.
                var belegt = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var gruppen = new List<(string Wert, List<string> Schluessel)>();

                var befehl = zugriff.Connection.CreateCommand();
                await using (befehl)
                {
                    // Empty strings are excluded. Ordering by value and then by key puts equal
                    // values next to each other and the lowest key first in each group.
                    befehl.CommandText = $"SELECT {spalteSql}, {schluesselSql} FROM {tabelleSql} "
                        + $"WHERE {spalteSql} <> '' ORDER BY {spalteSql}, {schluesselSql}";
                    var leser = await befehl.ExecuteReaderAsync(ct);
                    await using (leser)
                    {
                        while (await leser.ReadAsync(ct))
                        {
                            string wert = leser.IsDBNull(0) ? string.Empty : leser.GetValue(0).ToString() ?? string.Empty;
                            string schluesselWert = leser.IsDBNull(1) ? string.Empty : leser.GetValue(1).ToString() ?? string.Empty;
                            belegt.Add(wert);
                            // Only the last group is compared, which relies on the ORDER BY.
                            // Example: rows (R-1, 5), (R-1, 9), (R-2, 3) give the groups R-1:[5,
                            // 9] and R-2:[3].
                            if (gruppen.Count > 0 && string.Equals(gruppen[^1].Wert, wert, StringComparison.OrdinalIgnoreCase))
                            {
                                gruppen[^1].Schluessel.Add(schluesselWert);
                            }
                            else
                            {
                                gruppen.Add((wert, new List<string> { schluesselWert }));
                            }
                        }
                    }
                }

                foreach (var gruppe in gruppen.Where(g => g.Schluessel.Count > 1))
                {
                    doppelte.Add($"{tabelle.Name}.{index.Columns[0].Name} = '{gruppe.Wert}' ({gruppe.Schluessel.Count}x)");
                    // Starting at index 1, the first key keeps its value. Example: R-1 with keys
                    // [5, 9, 12] while R-1-2 is already taken: key 9 gets R-1-3 and key 12 gets
                    // R-1-4.
                    for (int i = 1; i < gruppe.Schluessel.Count; i++)
                    {
                        string neu = NaechsterFreierWert(belegt, gruppe.Wert, maxLaenge);
                        operationen.Add(new SqlOperation
                        {
                            Sql = $"UPDATE {tabelleSql} SET {spalteSql} = {Literal(neu)} "
                                + $"WHERE {schluesselSql} = {Literal(gruppe.Schluessel[i])}"
                        });
                    }
                    protokoll.Add($"{tabelle.Name}.{index.Columns[0].Name}: '{gruppe.Wert}' war {gruppe.Schluessel.Count}x vergeben - "
                        + $"{gruppe.Schluessel.Count - 1} Wert(e) eindeutig gemacht");
                }
            }
        }
        return new NummernReparatur(operationen, doppelte, protokoll);
    }

    private static string NaechsterFreierWert(HashSet<string> belegt, string wert, int maxLaenge)
    {
        // Tries the suffixes -2, -3 and so on; belegt.Add both tests and reserves a candidate.
        // Example: maxLaenge 6, value "ABCDE" and suffix "-2" are one character too long, so the
        // base is cut to "ABCD" and the result is "ABCD-2".
        for (int nr = 2; nr < 10000; nr++)
        {
            string ende = "-" + nr.ToString(CultureInfo.InvariantCulture);
            string basis = wert;
            if (basis.Length + ende.Length > maxLaenge)
                basis = basis.Substring(0, Math.Max(0, maxLaenge - ende.Length));
            string kandidat = basis + ende;
            if (belegt.Add(kandidat))
                return kandidat;
        }
        // Once the numbered suffixes run out, the value is followed by a dash and the 32 hex
        // digits of a new Guid, then cut to maxLaenge; wert.Length + 33 is the full length, so
        // Substring stays in range.
        string notlösung = (wert + "-" + Guid.NewGuid().ToString("N")).Substring(0, Math.Min(maxLaenge, wert.Length + 33));
        belegt.Add(notlösung);
        return notlösung;
    }

    /// <summary>
    /// Liefert den Filter eines vorhandenen Index: unter SQL Server die Filterdefinition, unter
    /// SQLite den Teil der Indexdefinition nach WHERE.
    /// </summary>
    private static string? FilterAusIndexDefinition(string? definition, bool istSqlite)
    {
        // A missing definition means no filter. SQL Server's text is returned as it is. For SQLite
        // the text after the first WHERE is returned; example: "CREATE UNIQUE INDEX ix ON t (n)
        // WHERE n IS NOT NULL" gives "n IS NOT NULL".
        if (string.IsNullOrWhiteSpace(definition)) return null;
        if (!istSqlite) return definition;
        int pos = definition.IndexOf("WHERE", StringComparison.OrdinalIgnoreCase);
        return pos < 0 ? null : definition[(pos + "WHERE".Length)..].Trim();
    }

    /// <summary>
    /// Normalisiert einen Filter auf Kleinschreibung, ohne Leerraum, Klammern und
    /// Anführungszeichen, damit Modell- und Datenbankschreibweise vergleichbar werden.
    /// </summary>
    private static string NormalisiereFilter(string? filter)
    {
        // Example: the model's "[Nummer] IS NOT NULL" and SQL Server's "([Nummer] IS NOT NULL)"
        // both become "nummerisnotnull" and therefore match.
        if (string.IsNullOrWhiteSpace(filter)) return string.Empty;
        return new string(filter.Where(c => c != '"' && c != '(' && c != ')' && c != '[' && c != ']' && !char.IsWhiteSpace(c)).Select(char.ToLowerInvariant).ToArray());
    }

    /// <summary>
    /// Null, empty and whitespace-only filters all normalize to an empty string, so "no filter" on
    /// both sides counts as a match.
    /// </summary>
    private static bool FilterPasst(string? modellFilter, string? dbFilter)
        => string.Equals(NormalisiereFilter(modellFilter), NormalisiereFilter(dbFilter), StringComparison.Ordinal);

    /// <summary>Kopiert die SQLite-Datei (und vorhandene -wal/-shm) vor dem Schemaeingriff.</summary>
    private static string ErstelleSicherung(string pfad)
    {
        // The copy sits next to the original, named with the local time to the second and always
        // ending in .db; two backups within the same second overwrite each other.
        string verzeichnis = Path.GetDirectoryName(pfad) ?? ".";
        string name = Path.GetFileNameWithoutExtension(pfad);
        string ziel = Path.Combine(verzeichnis, $"{name}.vor-upgrade-{DateTime.Now:yyyyMMdd-HHmmss}.db");
        File.Copy(pfad, ziel, overwrite: true);
        // WAL and shared-memory files, where present, are copied under the same suffixes so they
        // stay paired with the copied database file.
        foreach (string zusatz in new[] { "-wal", "-shm" })
        {
            if (File.Exists(pfad + zusatz))
                File.Copy(pfad + zusatz, ziel + zusatz, overwrite: true);
        }
        return ziel;
    }

    /// <summary>
    /// Lists only the non-zero counts; example: 2 missing tables and 1 index give "2 Tabelle(n), 1
    /// Index(e)".
    /// </summary>
    private static string Beschreibe(SchemaDelta delta)
    {
        var teile = new List<string>();
        if (delta.FehlendeTabellen.Count > 0) teile.Add($"{delta.FehlendeTabellen.Count} Tabelle(n)");
        if (delta.FehlendeSpalten.Count > 0) teile.Add($"{delta.FehlendeSpalten.Count} Spalte(n)");
        if (delta.FehlendeIndizes.Count > 0) teile.Add($"{delta.FehlendeIndizes.Count} Index(e)");
        if (delta.GeaenderteSpalten.Count > 0) teile.Add($"{delta.GeaenderteSpalten.Count} Spaltentyp(en)");
        if (delta.DoppelteNummern.Count > 0) teile.Add($"{delta.DoppelteNummern.Count} mehrfach vergebene Nummer(n)");
        return teile.Count == 0 ? "keine fehlenden Bestandteile" : string.Join(", ", teile);
    }

    /// <summary>
    /// The provider is recognized by a substring of its name; every other provider takes the SQL
    /// Server paths.
    /// </summary>
    private static bool IstSqlite(RechnungDbContext db)
        => (db.Database.ProviderName ?? string.Empty).Contains("Sqlite", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the parameter through the generic DbCommand API, so the same code serves both
    /// providers.
    /// </summary>
    private static void FügeParameter(DbCommand befehl, string name, object wert)
    {
        var parameter = befehl.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = wert;
        befehl.Parameters.Add(parameter);
    }

    /// <summary>
    /// Ergebnis eines Schemaabgleichs: Anzeige, auszuführende Operationen und Protokoll.
    /// </summary>
    private sealed record DeltaErgebnis(SchemaDelta Anzeige,
                                        List<MigrationOperation> FehlendeOperationen,
                                        List<string> Protokoll);

    /// <summary>
    /// Der aus der Datenbank gelesene Schemastand.
    /// </summary>
    private sealed record SchemaStand(IReadOnlyDictionary<string, HashSet<string>> Tabellen,
                                      IReadOnlyDictionary<string, string> IndexFilter,
                                      IReadOnlyDictionary<string, string> Spaltentypen,
                                      IReadOnlyDictionary<string, HashSet<string>> Pflichtspalten,
                                      IReadOnlyCollection<string> IndizierteSpalten)
    {
        /// <summary>
        /// Every lookup below is case-insensitive, because LeseSchemaAsync builds all of its
        /// collections with OrdinalIgnoreCase.
        /// </summary>
        public bool HatTabelle(string name) => Tabellen.ContainsKey(name);

        public bool HatSpalte(string tabelle, string spalte)
            => Tabellen.TryGetValue(tabelle, out var spalten) && spalten.Contains(spalte);

        /// <summary>
        /// A table with no entry yields an empty collection instead of null, so callers can loop
        /// over it directly.
        /// </summary>
        public IReadOnlyCollection<string> SpaltenOhneVorgabe(string tabelle)
            => Pflichtspalten.TryGetValue(tabelle, out var spalten) ? spalten : (IReadOnlyCollection<string>)Array.Empty<string>();

        /// <summary>
        /// Contains goes through the HashSet built in LeseSchemaAsync and keeps its
        /// case-insensitive comparer; on SQL Server the set is empty, so the result is false.
        /// </summary>
        public bool IstIndiziert(string tabelle, string spalte)
            => IndizierteSpalten.Contains(tabelle + "." + spalte);

        /// <summary>
        /// Searches by index name alone, without the table, matching how IndexFilter is keyed.
        /// </summary>
        public bool HatIndex(string name) => IndexFilter.ContainsKey(name);

        public string? FilterVon(string name) => IndexFilter.TryGetValue(name, out var filter) ? filter : null;

        public string? TypVon(string tabelle, string spalte)
            => Spaltentypen.TryGetValue(tabelle + "." + spalte, out var typ) ? typ : null;
    }

    /// <summary>
    /// Aktualisierungen, die doppelt vergebene Nummern eindeutig machen, samt Fundliste und Protokoll.
    /// </summary>
    private sealed record NummernReparatur(List<MigrationOperation> Operationen,
                                           List<string> DoppelteWerte,
                                           List<string> Protokoll);

    /// <summary>
    /// Öffnet die Verbindung des Kontexts bei Bedarf und schließt sie nur, wenn sie selbst
    /// geöffnet wurde.
    /// </summary>
    private sealed class VerbindungsZugriff(RechnungDbContext db) : IAsyncDisposable
    {
        /// <summary>
        /// Records at construction whether the connection was closed; only in that case will
        /// DisposeAsync close it again, so a connection that someone else opened stays open.
        /// </summary>
        private readonly bool _selbstGeoeffnet = db.Database.GetDbConnection().State != System.Data.ConnectionState.Open;

        public DbConnection Connection { get; } = db.Database.GetDbConnection();

        /// <summary>
        /// Must be called before Connection is used; it opens the connection only when it is not
        /// open yet.
        /// </summary>
        public async Task OeffneAsync(CancellationToken ct)
        {
            if (Connection.State != System.Data.ConnectionState.Open)
                await Connection.OpenAsync(ct);
        }

        /// <summary>
        /// Nested uses are harmless: an inner instance that found the connection already open
        /// leaves closing to whoever opened it.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_selbstGeoeffnet && Connection.State == System.Data.ConnectionState.Open)
                await Connection.CloseAsync();
        }
    }
}
