using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Services;

/// <summary>
/// CreateDueMahnungenAsync defaults versandart to Unbekannt unless the caller passes one.
/// </summary>
public interface IMahnService
{
    /// <summary>Lädt alle Rechnungen mit einer bestimmten Mahnstufe.</summary>
    Task<IReadOnlyList<Rechnung>> GetMahnstufeAsync(Mahnstufe stufe, CancellationToken ct = default);

    /// <summary>
    /// Mahnfall-Liste der Mahnliste.
    /// </summary>
    Task<IReadOnlyList<MahnfallDto>> GetMahnfaelleAsync(
        decimal basiszinsProzent,
        DateOnly? stichtag = null,
        CancellationToken ct = default);

    /// <summary>
    /// Takes no base interest rate, unlike GetMahnfaelleAsync; a null asOfDate leaves the reference
    /// day to the implementation.
    /// </summary>
    Task<IReadOnlyList<MahnfallDto>> EvaluateDueCasesAsync(DateOnly? asOfDate = null, CancellationToken ct = default);

    /// <summary>Liefert die aktive Mahnpolitik.</summary>
    Task<MahnPolicyDto> GetActivePolicyAsync(CancellationToken ct = default);

    /// <summary>
    /// Speichert die Grundlagen der aktiven Mahnpolitik.
    /// </summary>
    Task SaveActivePolicyAsync(MahnPolicyUpdateRequest request, CancellationToken ct = default);

    /// <summary>
    /// Legt eine Mahnung an.
    /// </summary>
    Task<Mahnung> CreateMahnungAsync(
        CreateMahnungRequest request,
        CancellationToken ct = default);

    /// <summary>Legt mehrere Mahnungen an.</summary>
    Task<IReadOnlyList<Mahnung>> CreateMahnungenAsync(
        IReadOnlyList<CreateMahnungRequest> requests,
        CancellationToken ct = default);

    /// <summary>Legt die automatisch fälligen Mahnungen an.</summary>
    Task<IReadOnlyList<Mahnung>> CreateDueMahnungenAsync(
        DateOnly? asOfDate = null,
        MahnVersandart versandart = MahnVersandart.Unbekannt,
        CancellationToken ct = default);
}
