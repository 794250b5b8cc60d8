using Microsoft.EntityFrameworkCore;
using PersonalRechnung.Core.Models;
using Microsoft.Data.SqlClient;
using PersonalRechnung.Data;

namespace PersonalRechnung.Services;

/// <summary>
/// Verwaltet die Rechnungsnummerierung.
/// Nummern werden in Entwürfen reserviert, beim Finalisieren oder Löschen freigegeben.
/// Reservierungsschreibvorgänge laufen in einer DB-Transaktion.
/// </summary>
public class RechnungsNummerService
{
    private readonly RechnungDbContext _db;

    public RechnungsNummerService(RechnungDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Gibt eine Nummernreservierung explizit wieder frei (z.B. wenn eine neu angelegte
    /// Rechnung abgebrochen wird). Idempotent: existiert keine Reservierung, passiert nichts.
    /// </summary>
    public async Task ReleaseAsync(Guid rechnungId, CancellationToken ct = default)
    {
        var existing = await _db.NummernReservierungen
            .FirstOrDefaultAsync(n => n.RechnungId == rechnungId, ct);

        if (existing == null)
        {
            return;
        }

        _db.NummernReservierungen.Remove(existing);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Reserviert die nächste verfügbare Nummer für einen Entwurf.
    /// Nutzt den höchsten bisher vergebenen Wert aus vorhandenen Rechnungen
    /// und reservierten Nummern und wiederholt den Vorgang bei Fehlern bis zu dreimal.
    /// </summary>
    public async Task<int> ReserviereNummerAsync(Guid rechnungId, CancellationToken ct = default)
    {
        Exception? lastException = null;
        const int maxAttempts = 3;
        
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                ct.ThrowIfCancellationRequested();

                // The existence check, the two maximum reads and the insert share one transaction.
                // A second call for the same rechnungId then sees the first call's reservation.
                await using var transaction = await _db.Database.BeginTransactionAsync(ct);
                
                // Schritt 1: Prüfen, ob für genau diese rechnungId schon eine Reservierung existiert.
                var existing = await _db.NummernReservierungen
                    .AsNoTracking() // Wir wollen den DB-Stand sehen
                    .Where(n => n.RechnungId == rechnungId)
                    .Select(n => (int?)n.Nummer)
                    .FirstOrDefaultAsync(ct);

                // Repeated calls for the same rechnungId return the number already held instead of
                // reserving a new one. The commit only closes the read-only transaction.
                if (existing.HasValue)
                {
                    await transaction.CommitAsync(ct);
                    return existing.Value;
                }

                // Empty tables give null, which becomes 0, so the very first number is 1.
                var maxRechnungenLfd = await _db.Rechnungen.MaxAsync(r => (int?)r.LfdNummer, ct) ?? 0;
                var maxReservierungenNr = await _db.NummernReservierungen.MaxAsync(r => (int?)r.Nummer, ct) ?? 0;

                // Both sources count, so a number held by a draft and one used by a saved invoice
                // are both skipped. Example: highest LfdNummer 41 and highest reservation 43 give
                // 44.
                var nr = Math.Max(maxRechnungenLfd, maxReservierungenNr) + 1;
                
                _db.NummernReservierungen.Add(new NummernReservierung 
                { 
                    RechnungId = rechnungId, 
                    Nummer = nr 
                });
                
                await _db.SaveChangesAsync(ct);
                await transaction.CommitAsync(ct);
                
                return nr;
            }
            catch (DbUpdateException ex) when (attempt < maxAttempts)
            {
                lastException = ex;
                // Detaching the rejected entries stops the next attempt's SaveChangesAsync from
                // sending the failed reservation again next to the new one.
                foreach (var entry in ex.Entries)
                {
                    entry.State = EntityState.Detached;
                }
                // The waits are 200 ms after attempt 1 and 400 ms after attempt 2. On attempt 3 no
                // filter matches, so the exception propagates unchanged. Cancellation during the
                // wait ends the loop with OperationCanceledException.
                await Task.Delay(200 * attempt, ct);
            }
            catch (SqlException sqlEx) when ((sqlEx.Number == 1205 || sqlEx.Number == -2) && attempt < maxAttempts) // Deadlock/Timeout
            {
                lastException = sqlEx;
                await Task.Delay(200 * attempt, ct);
            }
            catch (Exception ex) when (attempt < maxAttempts)
            {
                lastException = ex;
                await Task.Delay(200 * attempt, ct);
            }
        }

        throw new DbUpdateException("Nummernreservierung konnte nach mehreren Versuchen nicht abgeschlossen werden.", lastException);
    }

    /// <summary>
    /// Gibt die Reservierung beim Finalisieren frei (Löschung).
    /// </summary>
    public async Task FinalisiereNummerAsync(Guid rechnungId, CancellationToken ct = default)
    {
        // This is the same removal as ReleaseAsync. Calling it without a reservation does nothing.
        var existing = await _db.NummernReservierungen
            .FirstOrDefaultAsync(n => n.RechnungId == rechnungId, ct);

        if (existing == null)
        {
            return;
        }

        _db.NummernReservierungen.Remove(existing);
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Formatiert eine Rechnungsnummer: "R-2026-1"
    /// </summary>
    public string FormatNumber(int num) => $"R-{DateTime.Now.Year}-{num}";
}
