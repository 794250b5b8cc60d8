/*
 * Account store: reads all, active only, the default or by Guid, with create, update, delete, and
 * listing an account's Zahlung entries.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Services;

public interface IKontoService
{
    Task<IReadOnlyList<Konto>> GetAllAsync(CancellationToken ct = default);
    Task<IReadOnlyList<Konto>> GetAllActiveAsync(CancellationToken ct = default);
    /// <summary>
    /// The nullable result allows for no default account.
    /// </summary>
    Task<Konto?> GetDefaultAsync(CancellationToken ct = default);
    /// <summary>
    /// The nullable result allows for an id with no account.
    /// </summary>
    Task<Konto?> GetByIdAsync(Guid id, CancellationToken ct = default);

    Task<Konto> CreateAsync(Konto konto, CancellationToken ct = default);
    Task<Konto> UpdateAsync(Konto konto, CancellationToken ct = default);
    Task DeleteAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Movements come back as Zahlung records for the given account.
    /// </summary>
    Task<IReadOnlyList<Zahlung>> GetBewegungenAsync(Guid kontoId, CancellationToken ct = default);
}
