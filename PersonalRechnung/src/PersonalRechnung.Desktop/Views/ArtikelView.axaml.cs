/*
 * Avalonia user control whose constructor does nothing but initialize its components.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PersonalRechnung.Views;

public partial class ArtikelView : UserControl {
    public ArtikelView() {
        // Named child controls are usable only after this call.
        this.InitializeComponent();
    }
}
