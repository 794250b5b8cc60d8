using PersonalRechnung.Core;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Models;

/// <summary>
/// Zuordnung eines Teilbetrags einer Zahlung zu einer Rechnung oder Mahnung.
/// </summary>
public sealed class ZahlungsZuordnungsAnfrage
{
    public Guid RechnungId { get; set; }
    /// <summary>
    /// MahnungId and MahnPostenArt stay null unless set; RechnungId is not nullable.
    /// </summary>
    public Guid? MahnungId { get; set; }
    public MahnNebenforderungArt? MahnPostenArt { get; set; }
    /// <summary>Konkreter Währungsbetrag dieses Zuordnungsbetrags.</summary>
    public Money Betrag { get; set; }
}
