/*
 * Invoice store and payment ledger over Rechnung and Zahlung: reads by id, number, status and
 * page, number suggestions, create, update and delete, totals as Money, recording, distributing,
 * assigning, cancelling and correcting payments, open reminder fees and claims, status computation
 * and bank-line matching. Every member but BerechneStatus is asynchronous and cancellable;
 * BerechneStatus alone is synchronous, taking a Rechnung and returning a RechnungsStatus.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Models;

namespace PersonalRechnung.Services;

public interface IRechnungService
{
    Task<IReadOnlyList<Rechnung>> GetAllAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns one page as a PagedResult for the given QueryOptions.
    /// </summary>
    Task<PagedResult<Rechnung>> GetPagedAsync(QueryOptions options, CancellationToken ct = default);
    Task<IReadOnlyList<Rechnung>> GetAlleFuerKennzahlenAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns an int count for the backfill run.
    /// </summary>
    Task<int> BackfillSummenAsync(CancellationToken ct = default);
    /// <summary>
    /// The nullable result allows for an id with no invoice.
    /// </summary>
    Task<Rechnung?> GetByIdAsync(Guid id, CancellationToken ct = default);
    /// <summary>
    /// The nullable result allows for a number with no invoice.
    /// </summary>
    Task<Rechnung?> GetByRechnungsnummerAsync(string rechnungsnummer, CancellationToken ct = default);
    /// <summary>
    /// max defaults to 20 suggestions for the given search text.
    /// </summary>
    Task<IReadOnlyList<string>> GetRechnungsnummerVorschlaegeAsync(string suchtext, int max = 20, CancellationToken ct = default);
    Task<Rechnung> CreateAsync(Rechnung rechnung, CancellationToken ct = default);
    Task<Rechnung> UpdateAsync(Rechnung rechnung, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Takes any RechnungsStatus value; the following list methods take no status parameter.
    /// </summary>
    Task<IReadOnlyList<Rechnung>> GetRechnungenByStatusAsync(RechnungsStatus status, CancellationToken ct = default);
    Task<IReadOnlyList<Rechnung>> GetOffeneRechnungenAsync(CancellationToken ct = default);
    Task<IReadOnlyList<Rechnung>> GetÜberfälligeRechnungenAsync(CancellationToken ct = default);
    Task<IReadOnlyList<Rechnung>> GetBezahltRechnungenAsync(CancellationToken ct = default);
    Task<IReadOnlyList<Rechnung>> GetTeilbezahlteRechnungenAsync(CancellationToken ct = default);
    Task<IReadOnlyList<Rechnung>> GetInBearbeitungRechnungenAsync(CancellationToken ct = default);
    /// <summary>
    /// Totals come back as Money rather than as a plain decimal.
    /// </summary>
    Task<Money> GetGesamtOffenePostenAsync(CancellationToken ct = default);
    Task<Money> GetGesamtÜberfälligAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns the paid amount as Money for one invoice.
    /// </summary>
    Task<Money> GetBezahlterBetragAsync(Guid rechnungId, CancellationToken ct = default);
    /// <summary>
    /// Returns an int count for the cleanup run.
    /// </summary>
    Task<int> BereinigeRechnungsStatusAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns a Rechnung rather than the Zahlung that was passed in.
    /// </summary>
    Task<Rechnung> AddZahlungAsync(Guid rechnungId, Zahlung zahlung, CancellationToken ct = default);
    Task<IReadOnlyList<Zahlung>> GetNichtZugeordneteZahlungenAsync(CancellationToken ct = default);
    /// <summary>
    /// Takes the same ZahlungVerteilenRequest as CreatePaymentWithAssignmentsAsync and
    /// AssignExistingPaymentAsync, each returning a Zahlung.
    /// </summary>
    Task<Zahlung> AddZahlungVerteiltAsync(ZahlungVerteilenRequest request, CancellationToken ct = default);
    /// <summary>
    /// Fees and claims are read per invoice Guid as separate info lists.
    /// </summary>
    Task<IReadOnlyList<OffeneMahngebuehrInfo>> GetOffeneMahngebuehrenAsync(Guid rechnungId, CancellationToken ct = default);
    Task<IReadOnlyList<OffeneMahnforderungInfo>> GetOffeneMahnforderungenAsync(Guid rechnungId, CancellationToken ct = default);

    /// <summary>
    /// Neuer Zahlungseingang mit optionaler Konto- und Rechnungszuordnung.
    /// </summary>
    Task<Zahlung> CreatePaymentWithAssignmentsAsync(ZahlungVerteilenRequest request, CancellationToken ct = default);

    /// <summary>
    /// Ordnet einen bestehenden, nicht zugeordneten Zahlungseingang zu.
    /// </summary>
    Task<Zahlung> AssignExistingPaymentAsync(ZahlungVerteilenRequest request, CancellationToken ct = default);

    /// <summary>
    /// grund is optional and defaults to null.
    /// </summary>
    Task ZahlungStornierenAsync(Guid zahlungId, string? grund = null, CancellationToken ct = default);

    /// <summary>
    /// Takes a ZahlungKorrekturRequest and returns a Zahlung.
    /// </summary>
    Task<Zahlung> ZahlungKorrigierenAsync(ZahlungKorrekturRequest request, CancellationToken ct = default);

    /// <summary>
    /// Berechnet den Status einer Rechnung.
    /// </summary>
    RechnungsStatus BerechneStatus(Rechnung rechnung);

    /// <summary>
    /// Schlägt Rechnungen vor, die zu einer Bankumsatzzeile passen.
    /// </summary>
    Task<IReadOnlyList<Rechnung>> GetPassendeRechnungenAsync(
        decimal betrag, DateOnly datum, string? rechnungsnummer, string? referenz,
        CancellationToken ct = default);
}
