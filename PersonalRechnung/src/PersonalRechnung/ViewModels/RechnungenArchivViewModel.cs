using CommunityToolkit.Mvvm.ComponentModel;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Services;

namespace PersonalRechnung.ViewModels;

/// <summary>
/// ViewModel für die Archiv-Seite.
/// </summary>
public sealed class RechnungenArchivViewModel : ViewModelBase
{
}
