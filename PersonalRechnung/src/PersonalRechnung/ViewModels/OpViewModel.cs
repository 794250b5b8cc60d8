/*
 * Empty view model adding nothing to what ViewModelBase provides.
 */
namespace PersonalRechnung.ViewModels;

public sealed class OpViewModel : ViewModelBase
{
}
