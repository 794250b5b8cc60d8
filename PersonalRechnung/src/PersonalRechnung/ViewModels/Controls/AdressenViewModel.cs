/*
 * Declares AdressenViewModel, a ViewModelBase subclass whose parameterless constructor has an
 * empty body.
 */
using CommunityToolkit.Mvvm.Input;
using PersonalRechnung.Localization;
using System.Diagnostics.CodeAnalysis;

namespace PersonalRechnung.ViewModels.Controls;

public class AdressenViewModel : ViewModelBase
{
	public AdressenViewModel()
	{
	}
}
