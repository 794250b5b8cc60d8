/*
 * Shared abstract base that gives view models ObservableObject's property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PersonalRechnung.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
