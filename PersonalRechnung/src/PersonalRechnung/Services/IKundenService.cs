/*
 * Customer store over Kunde records and their Kontakt children: paged or option-filtered reads, a
 * separate list for document selection, loading for edit, numbering, create, update, save, delete
 * and an invoice count, plus adding, updating and removing contacts and setting the primary one.
 * All members are asynchronous, keyed by Guid and cancellable.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Models;

namespace PersonalRechnung.Services;

public interface IKundenService
{
    /// <summary>
    /// Returns one page as a PagedResult for the given QueryOptions.
    /// </summary>
    Task<PagedResult<Kunde>> GetPagedAsync(QueryOptions options, CancellationToken ct = default);
    /// <summary>
    /// Takes the same QueryOptions as GetPagedAsync yet returns a plain read-only list instead of a
    /// PagedResult.
    /// </summary>
    Task<IReadOnlyList<Kunde>> GetAllAsync(QueryOptions options, CancellationToken ct = default);

    /// <summary>Kunden für die Beleg-Kundenauswahl.</summary>
    Task<IReadOnlyList<Kunde>> GetAllFuerBelegeAsync(CancellationToken ct = default);
    /// <summary>
    /// The nullable result allows for an id with no customer.
    /// </summary>
    Task<Kunde?> GetForEditAsync(Guid kundeId, CancellationToken ct = default);

    Task<string> GetNextKundennummerAsync(CancellationToken ct = default);
    /// <summary>
    /// ignoreKundeId defaults to null; when set, it names a customer whose own number is left out
    /// of the check.
    /// </summary>
    Task<bool> KundennummerExistsAsync(string kundennummer, Guid? ignoreKundeId = null, CancellationToken ct = default);

    Task<Kunde> CreateAsync(Kunde kunde, CancellationToken ct = default);
    Task<Kunde> UpdateAsync(Kunde kunde, CancellationToken ct = default);

    Task DeleteAsync(Guid kundeId, CancellationToken ct = default);

    /// <summary>
    /// Returns the count as an int for the given customer.
    /// </summary>
    Task<int> AnzahlRechnungenAsync(Guid kundeId, CancellationToken ct = default);

    /// <summary>
    /// Speichert einen Stammdaten-Kunden und liefert den gespeicherten Kunden zurück.
    /// </summary>
    Task<Kunde> SaveCustomerAsync(Kunde kunde, CancellationToken ct = default);

    /// <summary>Fügt einen Ansprechpartner zum Kunden hinzu.</summary>
    Task<Kontakt> AddKontaktAsync(Guid kundeId, Kontakt kontakt, CancellationToken ct = default);

    /// <summary>Aktualisiert einen bestehenden Ansprechpartner.</summary>
    Task<Kontakt> UpdateKontaktAsync(Guid kundeId, Kontakt kontakt, CancellationToken ct = default);

    /// <summary>Entfernt einen Ansprechpartner.</summary>
    Task RemoveKontaktAsync(Guid kundeId, Guid kontaktId, CancellationToken ct = default);

    /// <summary>Setzt (oder leert) den primären Ansprechpartner.</summary>
    Task SetAnsprechpartnerAsync(Guid kundeId, Guid? kontaktId, CancellationToken ct = default);
}
