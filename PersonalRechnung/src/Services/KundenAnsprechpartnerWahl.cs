namespace PersonalRechnung.Services;

/// <summary>Antwort auf die Frage nach dem Speichern eines Kunden, ob ein Ansprechpartner angelegt werden soll.</summary>
public enum KundenAnsprechpartnerWahl
{
    Ja,
    Nein,
    NeuerKunde,
}
