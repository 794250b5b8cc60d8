using System.Threading.Tasks;

namespace PersonalRechnung.ViewModels;

/// <summary>
/// Editor mit ungespeicherten Änderungen: MainViewModel fragt vor dem Verlassen nach Speichern oder Verwerfen.
/// </summary>
public interface IEditorMitDirtyGuard
{
    /// <summary>
    /// Only when this is true does MainViewModel ask to save or discard before leaving.
    /// </summary>
    bool IsDirty { get; }

    string DirtyEditorTitel { get; }

    Task<bool> TrySpeichernAsync();

    void Verwerfen();
}
