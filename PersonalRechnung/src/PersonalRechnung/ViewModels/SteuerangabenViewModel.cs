/*
 * Exposes one Steuerangaben value as an observable property, starting with a new default instance.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PersonalRechnung.Core.Models.ValueObjects;

namespace PersonalRechnung.ViewModels;

public partial class SteuerangabenViewModel : ViewModelBase
{
    [ObservableProperty]
    private Steuerangaben steuerangaben = new Steuerangaben();

    public SteuerangabenViewModel()
    {
    }
}
