/*
 * Asynchronous article store: paged and full reads, lookup by Guid, create, update and delete,
 * plus a usage count, a number-existence check and the next article number.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Models;

namespace PersonalRechnung.Services;

public interface IArtikelService
{
    Task<PagedResult<Artikel>> GetPagedAsync(QueryOptions options, CancellationToken ct = default);
    Task<IReadOnlyList<Artikel>> GetAllAsync(CancellationToken ct = default);

    /// <summary>
    /// The nullable result allows for an id with no article.
    /// </summary>
    Task<Artikel?> GetByIdAsync(Guid id, CancellationToken ct = default);

    Task<Artikel> CreateAsync(Artikel artikel, CancellationToken ct = default);
    Task<Artikel> UpdateAsync(Artikel artikel, CancellationToken ct = default);

    Task DeleteAsync(Guid id, CancellationToken ct = default);

    Task<int> AnzahlPositionenAsync(Guid artikelId, CancellationToken ct = default);
    /// <summary>
    /// ignoreId defaults to null; when set, it names an article to leave out of the check.
    /// </summary>
    Task<bool> ArtikelNummerExistsAsync(string nummer, Guid? ignoreId = null, CancellationToken ct = default);
    Task<string> GetNextArtikelnummerAsync(CancellationToken ct = default);
}
