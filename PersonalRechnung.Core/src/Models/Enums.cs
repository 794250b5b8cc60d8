/*
 * Enumerations for the invoicing domain, where many members are aliases sharing another member's
 * number, so several names compare equal and store as one value; when a value has several names,
 * .NET does not specify which one ToString returns.
 */
namespace PersonalRechnung.Core.Models;

public enum Gender
{
    unbekannt,
    männlich,
    weiblich,
    /// <summary>
    /// Male and Female equal 1 and 2, so sonstig continues from Female and becomes 3.
    /// </summary>
    Male = männlich,
    Female = weiblich,
    sonstig
}

public enum KontoTyp
{
    Bank,
    Bar,
    Sonstiges,
    /// <summary>
    /// Kreditkarte follows Sonstiges (2) and is 3; the aliases after it take no new numbers.
    /// </summary>
    Kreditkarte,
    Girokonto = Bank,
    AktivesBankkonto = Bank,
    Sonstige = Sonstiges
}

public enum RechnungsStatus
{
    Offen,
    Bezahlt,
    Teilbezahlt = 2,
    Ueberfaellig = 3,
    Storniert = 4,
    InBearbeitung = 5,
    Entwurf = 6,
    /// <summary>
    /// Gesendet equals Offen (0), so a sent invoice cannot be told apart from an open one.
    /// </summary>
    Gesendet = Offen
}

public enum Rechnungstyp
{
    Regelbesteuerung,
    Kleinunternehmer,
    ReverseCharge
}

public enum MahnVersandart
{
    Druck,
    Email,
    Unbekannt,
    Unspecified = Unbekannt,
    Noch_Nicht_Versendet = Unbekannt,
    Normalbrief = Druck
}

public enum SteuerKategorie
{
    Null,
    Ermaessigt,
    Normal,
    Steuerfrei = Null,
    Ohne = Null,
    Befreit = Null,
    US0 = Normal,
    US1 = Ermaessigt,
    Ermaessigt7 = Ermaessigt,
    ErmaessigterSteuersatz = Ermaessigt,
    Regulaer19 = Normal,
    Standard = Normal,
    StandardSteuersatz = Normal
}

public enum Mahnstufe
{
    Zahlungserinnerung,
    /// <summary>
    /// Erinnerung equals 0, so Mahnung1 continues from it and is 1.
    /// </summary>
    Erinnerung = Zahlungserinnerung,
    Mahnung1,
    Mahnung2,
    Mahnung3
}

public enum MahnNebenforderungArt
{
    Mahngebuehr,
    Verzugszins,
    Verzugszinsen = Verzugszins
}

public enum OffenerPostenArt
{
    Rechnungsrest,
    Mahngebuehr,
    Verzugszins
}

public enum RechnungsNummerStatus
{
    Verfügbar,
    Temporär,
    Final
}

public enum VorlageTyp
{
    Angebot,
    Auftrag,
    Rechnung
}

public enum Zahlungsart
{
    Ueberweisung,
    Bar,
    PayPal,
    Kreditkarte,
    BarIn = Bar
}
