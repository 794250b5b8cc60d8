/*
 * Holds the Rechnung passed to the constructor as an observable property, so bound views update
 * when it is replaced.
 */
using System.Text.Json;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PersonalRechnung.Core.Models;
namespace PersonalRechnung.ViewModels;

public sealed partial class RechnungViewModel(Rechnung rechnung) : ViewModelBase
{
    /// <summary>
    /// The toolkit's source generator implements this partial property and raises change
    /// notifications on assignment.
    /// </summary>
    [ObservableProperty]
    public partial Rechnung Rechnung { get; set; } = rechnung;
}
