using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Core.Stammdaten;

/// <summary>
/// Geführter Kundenstamm-Abgleich (ROADMAP 0.9.3). Voller Pool (kein Treffer-Filter): alle Kunden mit Namen
/// werden zur Duplikat-Prüfung gesammelt; die Beschreibung ist PLZ + Ort der Postadresse.
/// </summary>
public static class KundenStammExtraktion
{
    /// <summary>Kein Name -> nichts zu gruppieren (kein Null-Name-Gruppieren).</summary>
    public static bool IstPruefRelevant(Kunde? k) => k is not null && !string.IsNullOrWhiteSpace(k.Name);

    /// <summary>Der Kunden-Pool -> Übernahme-Kandidaten (<see cref="ZuPruefendesElement{T}"/>) mit Anzeige-Beschreibung (Adresse).</summary>
    public static IReadOnlyList<ZuPruefendesElement<Kunde>> SammleKandidaten(IEnumerable<Kunde> kunden)
    {
        ArgumentNullException.ThrowIfNull(kunden);
        var liste = new List<ZuPruefendesElement<Kunde>>();
        foreach (var k in kunden)
        {
            if (!IstPruefRelevant(k)) continue;
            var a = k.Postadresse;
            // Same description rule as for invoices: PLZ " 40210" and Ort "Köln " give "40210
            // Köln". Blank results become null.
            var besch = a is null ? null : (a.Plz?.Trim() + " " + a.Ort?.Trim()).Trim();
            liste.Add(new ZuPruefendesElement<Kunde>(k, k.Name, string.IsNullOrWhiteSpace(besch) ? null : besch));
        }
        return liste;
    }

    /// <summary>
    /// Unlike the invoice path, no link filter applies. Every customer with a name enters grouping,
    /// and the default tolerance is one edit.
    /// </summary>
    public static IReadOnlyList<ZusammenfuehrVorschlag<Kunde>> ErstelleVorschlaege(
        IEnumerable<Kunde> kunden, int maxTippfehlerDistanz = 1)
        => DuplikatErkennung.Gruppiere(SammleKandidaten(kunden), maxTippfehlerDistanz);
}
