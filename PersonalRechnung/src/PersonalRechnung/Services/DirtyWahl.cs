/*
 * Three choices for unsaved changes, save, discard or cancel, numbered zero to two.
 */
namespace PersonalRechnung.Services;

public enum DirtyWahl
{
    Speichern = 0,
    Verwerfen = 1,
    Abbrechen = 2
}
