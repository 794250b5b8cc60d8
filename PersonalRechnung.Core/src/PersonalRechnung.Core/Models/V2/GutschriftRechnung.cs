/*
 * Credit note handled as an Ausgleich whose constructor fixes Typ to Gutschrift, linking the
 * invoice it came from.
 */
namespace PersonalRechnung.Core.Models.V2;

public class GutschriftRechnung : Ausgleich
{
    public GutschriftRechnung()
    {
        Typ = AusgleichTyp.Gutschrift;
    }

    public Guid GutschriftRechnungId { get; set; }
    public Rechnung? GutschriftRechnungNav { get; set; }
}
