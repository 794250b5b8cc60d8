/*
 * Shared Gridify mapper for Kunde queries. It removes the generated maps for Postadresse,
 * Lieferadresse, Kontakte and Bankverbindung and adds the keys name, kundennummer, ort and email.
 * The ort and email keys read nested fields and give an empty string when the parent object is
 * null.
 */
using PersonalRechnung.Core.Models;
using Gridify;

namespace PersonalRechnung.Services.Gridify;

/// <summary>
/// Gridify-Mapper für Kunden.
/// </summary>
public static class KundeGridifyMapper
{
    public static readonly GridifyMapper<Kunde> Mapper = new GridifyMapper<Kunde>()
        .GenerateMappings()
        .RemoveMap(nameof(Kunde.Postadresse))
        .RemoveMap(nameof(Kunde.Lieferadresse))
        .RemoveMap(nameof(Kunde.Kontakte))
        .RemoveMap(nameof(Kunde.Bankverbindung))
        .AddMap("name", x => x.Name)
        .AddMap("kundennummer", x => x.Kundennummer)
        .AddMap("ort", x => x.Postadresse != null ? x.Postadresse.Ort : string.Empty)
        .AddMap("email", x => x.Ansprechpartner != null ? x.Ansprechpartner.Email : string.Empty);
}
