/*
 * Avalonia user control that loads its XAML layout when constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PersonalRechnung.Views;

public partial class SettingsView : UserControl
{
	public SettingsView()
	{
		InitializeComponent();
	}
	public void InitializeComponent() {
	global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
	}
}
