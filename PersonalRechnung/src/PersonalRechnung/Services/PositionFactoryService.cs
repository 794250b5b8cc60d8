/*
 * Turns a catalog article into a new invoice line with a fresh Guid, quantity 1 and no discount,
 * copying name, unit and standard price, filling Steuersatz from Kategorie and linking back to the
 * article.
 */
using System;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.Services;

public class PositionFactoryService
{
    public Position Artikel2Position(Artikel artikel)
    {
        return new Position
        {
            Id = Guid.NewGuid(),
            Bezeichnung = artikel.Bezeichnung,
            Einheit = artikel.Einheit,
            EinzelNetto = artikel.Standardpreis,
            Steuersatz = artikel.Kategorie,
            ArtikelId = artikel.Id,
            Artikel = artikel,
            Menge = 1,
            RabattProzent = 0
        };
    }
}
