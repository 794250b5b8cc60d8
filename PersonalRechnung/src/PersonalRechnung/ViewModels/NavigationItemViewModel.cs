/*
 * Holds one navigation entry: a display title and an arbitrary view object.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PersonalRechnung.ViewModels;

public partial class NavigationItemViewModel : ObservableObject
{
    [ObservableProperty] private string _title;

    /// <summary>
    /// Unlike Title, setting this raises no change notification.
    /// </summary>
    public object View { get; set; }

    public NavigationItemViewModel(string title, object view)
    {
        _title = title;
        View = view;
    }
}
