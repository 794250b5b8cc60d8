/*
 * Describes one payment to be split across invoices. It holds the amount, date and method,
 * optional identifiers, text details and optional fees. It also holds the list of allocations,
 * which starts empty and can be filled without a null check.
 */
using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Models;

public sealed class ZahlungVerteilenRequest
{
    public Guid? ZahlungId { get; set; }
    public Guid? KontoId { get; set; }

    /// <summary>Konkreter Währungsbetrag der Zahlung.</summary>
    public Money Betrag { get; set; }
    public DateOnly Datum { get; set; }
    public Zahlungsart Zahlungsart { get; set; }
    public string? Absender { get; set; }
    public string? Referenz { get; set; }
    public string? Notiz { get; set; }
    public List<ZahlungsZuordnungsAnfrage> Zuordnungen { get; set; } = new();
    /// <summary>Optionale Gebühren.</summary>
    public Money? Gebuehren { get; set; }
}
