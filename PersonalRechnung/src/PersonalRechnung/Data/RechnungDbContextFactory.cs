/*
 * Builds RechnungDbContext instances. The saved provider settings choose between SQLite and SQL
 * Server, a SummenWaechter interceptor is attached, and the stored company data is loaded and
 * handed to the context. Both loads block synchronously and run anew on every CreateDbContext
 * call. The parameterless constructor lets EF Core design-time tooling create the factory.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using PersonalRechnung.Services;

namespace PersonalRechnung.Data;

public sealed class RechnungDbContextFactory : IDesignTimeDbContextFactory<RechnungDbContext>
{
    private readonly IDatabaseProviderSettingsService _providerSettingsService;

    /// <summary>
    /// Design-time tooling needs a parameterless constructor, so this one falls back to a new
    /// default settings service.
    /// </summary>
    public RechnungDbContextFactory()
        : this(new DatabaseProviderSettingsService())
    {
    }

    public RechnungDbContextFactory(IDatabaseProviderSettingsService providerSettingsService)
    {
        _providerSettingsService = providerSettingsService;
    }

    public RechnungDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<RechnungDbContext>();

        // Blocks on the async load because the design-time factory interface requires a
        // synchronous CreateDbContext.
        var providerSettings = _providerSettingsService.LoadAsync(CancellationToken.None).GetAwaiter().GetResult();
        if (providerSettings.Provider == DatabaseProviderType.Sqlite)
        {
            var dbPath = _providerSettingsService.GetSqliteDbPath(providerSettings);
            // Cache=Shared lets connections in the process share one cache, and Default Timeout=5
            // sets the default command timeout to five seconds.
            optionsBuilder.UseSqlite($"Data Source={dbPath};Cache=Shared;Default Timeout=5");
        }
        else
        {
            // Any provider value other than Sqlite is treated as SQL Server.
            optionsBuilder.UseSqlServer(providerSettings.SqlServerConnectionString);
        }

        // Der Summen-Wächter prüft bei jedem SaveChanges die Rechnungssummen.
        optionsBuilder.AddInterceptors(new SummenWaechter());

        // Jeder Kontext erhält seine eigene Kopie der gespeicherten Unternehmensdaten (Mahnwesen u. a.).
        var eigeneDaten = Task.Run(() => new EigeneDatenStorageService().LoadAsync()).GetAwaiter().GetResult();
        // The invoice year is replaced by the current local year on every creation, whatever value
        // was stored.
        eigeneDaten.RechnungsJahr = DateTime.Now.Year;
        return new RechnungDbContext(optionsBuilder.Options, eigeneDaten);
    }

    public RechnungDbContext CreateDbContext()
    {
        return CreateDbContext(Array.Empty<string>());
    }
}
