/*
 * Second-generation invoice, account and settlement enums, plus the link assigning part of a
 * settlement to an invoice.
 */
using System;

namespace PersonalRechnung.Core.Models.V2;

/// <summary>
/// Numbering differs from the older RechnungsStatus: here Entwurf is 0 and Bezahlt is 3, so stored
/// numbers cannot be cast between the two.
/// </summary>
public enum RechnungsStatus
{
    Entwurf,
    Offen,
    TeilweiseBezahlt,
    Bezahlt,
    Ueberfaellig,
    Storniert
}

public enum RechnungsTyp
{
    Normal,
    Mahnung,
    Stornorechnung,
    Gutschrift
}

public enum KontoArt
{
    Bankkonto,
    Kasse,
    PayPal,
    Kreditkarte,
    Sonstige
}

public enum AusgleichTyp
{
    Zahlung,
    Gutschrift
}

/// <summary>
/// Join row: ZugeordneterBetrag is the part of one Ausgleich booked against one Rechnung, keyed by
/// both ids.
/// </summary>
public class AusgleichZuordnung
{
    public Guid Id { get; init; } = Guid.NewGuid();
    
    public Guid AusgleichId { get; set; }
    public Ausgleich Ausgleich { get; set; } = null!;

    public Guid RechnungId { get; set; }
    public Rechnung Rechnung { get; set; } = null!;

    public decimal ZugeordneterBetrag { get; set; }
    /// <summary>
    /// Set to the UTC time the object is constructed unless assigned.
    /// </summary>
    public DateTime ZuordnungsDatum { get; set; } = DateTime.UtcNow;
}
