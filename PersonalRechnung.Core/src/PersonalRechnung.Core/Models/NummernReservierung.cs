/*
 * Persisted number reservation, keyed by invoice id, so each invoice holds at most one
 * reservation.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace PersonalRechnung.Core.Models;

/// <summary>
/// Persistierte Reservierung einer Rechnungsnummer.
/// </summary>
public class NummernReservierung
{
    [Key]
    public Guid RechnungId { get; set; }

    /// <summary>Laufende Nummer.</summary>
    public int Nummer { get; set; }

    /// <summary>
    /// Local time, set when the object is constructed.
    /// </summary>
    public DateTime ReserviertAm { get; set; } = DateTime.Now;

    public DateTime? FinalisiertAm { get; set; }
}
