/*
 * A user control whose constructor builds its visual content from the Avalonia markup paired with
 * this class.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using CommunityToolkit.Mvvm.ComponentModel;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using PersonalRechnung.Localization;
using PersonalRechnung.ViewModels;

namespace PersonalRechnung;

public partial class BankverbindungenView : UserControl
{
    public BankverbindungenView()
    {
        // The markup must be loaded here, before the control is shown, or the view stays empty.
        InitializeComponent();
    }

    /// <summary>
    /// Hands this instance to AvaloniaXamlLoader, which populates it from its associated markup.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
