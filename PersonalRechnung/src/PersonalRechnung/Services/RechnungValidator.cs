using PersonalRechnung.Core.Models;
using PersonalRechnung.Localization;

namespace PersonalRechnung.Services;

/// <summary>
/// Validiert Rechnungen vor dem Speichern als Entwurf und vor dem Finalisieren.
/// Liefert Liste der Fehlermeldungen (leer = OK).
/// </summary>
public sealed class RechnungValidator : IRechnungValidator
{
    /// <summary>
    /// Prüft eine Rechnung auf Grundlegendes für einen Entwurf.
    /// </summary>
    public IReadOnlyList<string> ValidateForDraft(Rechnung rechnung)
    {
        var fehler = new List<string>();

        // A draft only fails when it is null; any non-null invoice returns an empty list and
        // passes.
        if (rechnung == null)
        {
            fehler.Add(AppText.Get("Rechnung_Error_Leer"));
            return fehler;
        }
        return fehler;
    }

    /// <summary>
    /// Prüft eine Rechnung auf Vollständigkeit vor dem Finalisieren.
    /// </summary>
    public IReadOnlyList<string> ValidateForFinal(Rechnung rechnung)
    {
        var fehler = new List<string>();

        if (rechnung == null)
        {
            fehler.Add(AppText.Get("Rechnung_Error_Leer"));
            return fehler;
        }

        // Pflichtangaben auf der Rechnung (Adresse)
        var adresse = rechnung.Rechnungsadresse ?? rechnung.Kunde?.Postadresse;
        // The invoice's own address wins; the customer's postal address is used only when it is
        // null. Missing and incomplete both give the same single error.
        if (adresse == null || !adresse.IsComplete)
        {
            fehler.Add(AppText.Get("Rechnung_Error_AdresseUnvollstaendig"));
        }

        if (!rechnung.SofortOhneAbzug)
        {
            // Unless payable immediately, the payment term must be set and above zero; 0 counts as
            // missing.
            if (!rechnung.Zahlungsziel.HasValue || rechnung.Zahlungsziel.Value <= 0)
            {
                fehler.Add(AppText.Get("Rechnung_Error_Zahlungsziel"));
            }
        }

        if (rechnung.Positionen == null || rechnung.Positionen.Count == 0)
        {
            fehler.Add(AppText.Get("Rechnung_Error_KeinePosition"));
        }

        // With an empty list this loop does nothing, so only the "no item" error above is
        // reported.
        if (rechnung.Positionen != null)
        {
            for (var i = 0; i < rechnung.Positionen.Count; i++)
            {
                var pos = rechnung.Positionen[i];
                if (pos.Menge <= 0)
                {
                    // Positions are reported 1-based: index 2 appears as position 3.
                    fehler.Add(AppText.Format("Rechnung_Error_PositionMenge", i + 1));
                }
            }
        }

        // Steuer-Validierung: die Rechnung trägt den eingefrorenen Modus.
        if (rechnung.SteuerModusZumZeitpunkt == Rechnungstyp.Kleinunternehmer)
        {
            // §19 UStG: alle Positionen MÜSSEN Steuersatz 0 % haben.
            if (rechnung.Positionen != null)
            {
                for (var i = 0; i < rechnung.Positionen.Count; i++)
                {
                    if (rechnung.Positionen[i].Steuersatz != SteuerKategorie.Null)
                    {
                        fehler.Add(AppText.Format("Rechnung_Error_PositionKleinunternehmer", i + 1));
                    }
                }
            }
        }
        else if (rechnung.SteuerModusZumZeitpunkt == Rechnungstyp.Regelbesteuerung)
        {
            // §14 Abs. 4 Nr. 2 UStG: Steuernr./USt-IdNr. des Leistenden Pflicht.
            if (string.IsNullOrWhiteSpace(rechnung.SteuernummerSnapshot)
                && string.IsNullOrWhiteSpace(rechnung.UstIdSnapshot))
            {
                // Either the tax number or the VAT ID is enough; the error needs both blank. Other
                // modes get no tax check.
                fehler.Add(AppText.Get("Rechnung_Error_RegelbesteuerungSteuerId"));
            }
        }

        return fehler;
    }
}
