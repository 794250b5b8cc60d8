namespace PersonalRechnung.Core.Models;

public enum Gender
{
    unbekannt,
    männlich,
    weiblich,
    sonstig
}

public enum KontoTyp
{
    Bank,
    Bar,
    Sonstiges
}

public enum RechnungsStatus
{
    Offen,
    Bezahlt,
    Storniert = 4,
    InBearbeitung = 5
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
    Email
}

public enum SteuerKategorie
{
    Null,
    Ermaessigt,
    Normal
}

public enum Mahnstufe
{
    Zahlungserinnerung,
    Mahnung1,
    Mahnung2,
    Mahnung3
}

public enum MahnNebenforderungArt
{
    Mahngebuehr,
    Verzugszins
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
    Kreditkarte
}
