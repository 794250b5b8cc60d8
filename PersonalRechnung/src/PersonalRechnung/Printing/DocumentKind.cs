/*
 * Document kinds as an enum without explicit values, so members number from zero in declaration
 * order and inserting one shifts every later value.
 */
namespace PersonalRechnung.Printing;

/// <summary>
/// Belegtypen des Dokumenten-Designers.
/// </summary>
public enum DocumentKind
{
    Angebot,

    /// <summary>Auftragsbestätigung.</summary>
    Auftrag,

    Rechnung,

    StornoRechnung,

    Gutschrift,

    Zahlungserinnerung,

    Mahnung1,

    Mahnung2,

    Mahnung3,

    Brief,

    Bestellung,

    Lieferschein,

    Quittung,

    /// <summary>Bericht / Übersicht.</summary>
    Bericht
}
