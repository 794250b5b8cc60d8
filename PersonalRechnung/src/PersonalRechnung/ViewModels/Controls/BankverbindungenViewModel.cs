/*
 * Declares BankverbindungenViewModel, a ViewModelBase subclass with only an empty parameterless
 * constructor.
 */
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.ViewModels.Controls;

public class BankverbindungenViewModel : ViewModelBase
{
	public BankverbindungenViewModel()
	{
	}
}
