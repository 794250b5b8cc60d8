using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Core.Stammdaten;

/// <summary>
/// Kunden-Extraktion (ROADMAP 0.9.6): leitet aus bestehenden Rechnungen Kandidaten für den Kundenstamm ab.
/// Kandidat = Rechnung ohne <c>KundeId</c> mit <c>Kundenname</c>; die Beschreibung ist PLZ + Ort der Rechnungsadresse.
/// </summary>
public static class KundenExtraktion
{
    /// <summary>Übernahme-relevant: verlinkte (<c>KundeId</c>) Rechnung überspringt; ohne Name gibt es nichts zu leiten.</summary>
    public static bool IstUebernahmeRelevant(Rechnung? r)
    {
        if (r is null) return false;
        // An empty KundeId means the invoice is not yet linked to a customer. A whitespace-only
        // name counts as missing.
        return r.KundeId == Guid.Empty && !string.IsNullOrWhiteSpace(r.Kundenname);
    }

    /// <summary>Alle Rechnungen -> Übernahme-Pool (<see cref="ZuPruefendesElement{T}"/>) mit Anzeige-Beschreibung.</summary>
    public static IReadOnlyList<ZuPruefendesElement<Rechnung>> SammleKandidaten(IEnumerable<Rechnung> rechnungen)
    {
        ArgumentNullException.ThrowIfNull(rechnungen);
        var liste = new List<ZuPruefendesElement<Rechnung>>();
        foreach (var r in rechnungen)
        {
            if (!IstUebernahmeRelevant(r)) continue;
            var a = r.Rechnungsadresse;
            // If only one part is present, the outer Trim removes the joining space. For example,
            // Plz "40210 " with Ort null gives "40210".
            var besch = a is null ? null : (a.Plz?.Trim() + " " + a.Ort?.Trim()).Trim();
            // Kundenname cannot be null here because IstUebernahmeRelevant already rejected blank
            // names. A PLZ and Ort that are both missing give a blank description, which is stored
            // as null.
            liste.Add(new ZuPruefendesElement<Rechnung>(r, r.Kundenname!, string.IsNullOrWhiteSpace(besch) ? null : besch));
        }
        return liste;
    }

    public static IReadOnlyList<ZusammenfuehrVorschlag<Rechnung>> ErstelleVorschlaege(
        IEnumerable<Rechnung> rechnungen, int maxTippfehlerDistanz = 1)
        => DuplikatErkennung.Gruppiere(SammleKandidaten(rechnungen), maxTippfehlerDistanz);
}
