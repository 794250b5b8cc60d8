/*
 * EF Core interceptor that runs one check before every synchronous or asynchronous save. The check
 * walks the tracked invoices and throws InvalidOperationException on the first inconsistent one.
 * Because the exception is thrown in the saving hook, the save is aborted before anything is
 * written.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Data;

/// <summary>
/// Prüft vor jedem Speichern einer Rechnung, dass Brutto = Netto + Steuer gilt
/// und die Steueraufschlüsselung in die Summen aufgeht. Ein Schreibpfad, der
/// <c>FriereSummenEin</c> nicht aufruft, bekommt `SaveChanges` verweigert;
/// der Fehler nennt die betroffene Rechnungsnummer.
/// </summary>
public sealed class SummenWaechter : SaveChangesInterceptor
{
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        // The context is taken as non-null. The check runs before the base call, so a single
        // failing invoice stops the whole save.
        Pruefe(eventData.Context!);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        Pruefe(eventData.Context!);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    private static void Pruefe(DbContext db)
    {
        // With automatic change detection on, Entries runs DetectChanges, so invoices changed
        // since loading appear as Modified. Unchanged and deleted invoices are skipped.
        foreach (var eintrag in db.ChangeTracker.Entries<Rechnung>())
        {
            if (eintrag.State is not (EntityState.Added or EntityState.Modified))
            {
                continue;
            }

            var rechnung = eintrag.Entity;

            // Stornierte Rechnungen und Entwürfe (Summen genullt, keine Aufschlüsselung) werden nicht geprüft.
            if (rechnung.Status is RechnungsStatus.Storniert or RechnungsStatus.Entwurf)
            {
                continue;
            }

            // Checked first, so the deserialisation below always receives non-blank text.
            if (string.IsNullOrWhiteSpace(rechnung.SteuerAufschluesselungJson))
            {
                throw new InvalidOperationException(
                    $"Summen-Wächter: Rechnung '{rechnung.Rechnungsnummer}' ist fix, hat aber keine "
                    + "Steueraufschlüsselung. Der Schreibpfad muss FriereSummenEin aufrufen.");
            }

            // Compared in whole cents with no tolerance: net 10000 and tax 1900 require gross
            // exactly 11900.
            if (rechnung.SummeBrutto.Cents != rechnung.SummeNetto.Cents + rechnung.SummeSteuer.Cents)
            {
                throw new InvalidOperationException(
                    $"Summen-Wächter: Rechnung '{rechnung.Rechnungsnummer}' - Brutto entspricht nicht "
                    + "Netto + Steuer.");
            }

            // Summed bases and tax amounts must equal the stored totals exactly. For example,
            // bases of 7000 and 3000 must give a SummeNetto of 10000.
            var aufschluesselung = Steueraufschluesselung.Deserialisiere(rechnung.SteuerAufschluesselungJson);
            var basisSumme = aufschluesselung.Sum(a => a.BasisNetto.Cents);
            var steuerSumme = aufschluesselung.Sum(a => a.Steuerbetrag.Cents);
            if (basisSumme != rechnung.SummeNetto.Cents || steuerSumme != rechnung.SummeSteuer.Cents)
            {
                throw new InvalidOperationException(
                    $"Summen-Wächter: Rechnung '{rechnung.Rechnungsnummer}' - die Steueraufschlüsselung "
                    + "passt nicht zu den Summen.");
            }
        }
    }
}
