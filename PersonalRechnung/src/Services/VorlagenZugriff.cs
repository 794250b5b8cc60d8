namespace PersonalRechnung.Services;

/// <summary>
/// Inhalt einer Vorlagen-Datei samt Herkunft (für die UI: welche Datei, ob als
/// Fallback Werkseinstellung).
/// </summary>
public sealed record VorlagenInhalt(byte[]? Inhalt, bool DateiVorhanden, bool AusWerkseinstellung, string? Fehler)
{
    /// <summary>
    /// An empty byte array counts as unavailable, even when DateiVorhanden is true.
    /// </summary>
    public bool IstVerfuegbar => Inhalt is { Length: > 0 };

    public static VorlagenInhalt VonDatei(byte[] inhalt) => new(inhalt, true, false, null);
    public static VorlagenInhalt VonWerkseinstellung(byte[] inhalt) => new(inhalt, false, true, null);
    /// <summary>
    /// Both origin flags stay false; only Fehler explains the missing content.
    /// </summary>
    public static VorlagenInhalt NichtVerfuegbar(string fehler) => new(null, false, false, fehler);
}
