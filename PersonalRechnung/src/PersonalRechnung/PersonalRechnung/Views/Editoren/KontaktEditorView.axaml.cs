/*
 * Code-behind of KontaktEditorView, which only loads the view's Avalonia markup.
 */
using Avalonia.Controls;

namespace PersonalRechnung.Views.Editoren;

public partial class KontaktEditorView : UserControl
{
    public KontaktEditorView()
    {
        InitializeComponent();
    }
}
