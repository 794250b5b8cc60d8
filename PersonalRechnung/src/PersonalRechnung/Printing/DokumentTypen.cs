using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Printing;

/// <summary>
/// Zuordnungen fachlicher Stufen zu Belegtypen.
/// </summary>
public static class DokumentTypen
{
    /// <summary>Belegtyp des Mahnschreibens einer Mahnstufe.</summary>
    public static DocumentKind FuerMahnstufe(Mahnstufe stufe) => stufe switch
    {
        Mahnstufe.Zahlungserinnerung => DocumentKind.Zahlungserinnerung,
        Mahnstufe.Mahnung1 => DocumentKind.Mahnung1,
        Mahnstufe.Mahnung2 => DocumentKind.Mahnung2,
        _ => DocumentKind.Mahnung3
    };
}
