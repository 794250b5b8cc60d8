/*
 * Code-behind of KontakteManagerView, which only loads the view's Avalonia markup.
 */
using Avalonia.Controls;

namespace PersonalRechnung.Views.Editoren;

public partial class KontakteManagerView : UserControl
{
    public KontakteManagerView()
    {
        InitializeComponent();
    }
}
