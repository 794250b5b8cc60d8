/*
 * Keeps a customer's contacts as an in-memory list with a selection; adding and removing change
 * only this collection and call no service.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PersonalRechnung.Core.Models;

namespace PersonalRechnung.ViewModels;

/// <summary>Ansprechpartner eines Kunden.</summary>
public partial class KontakteViewModel : ViewModelBase
{
    [ObservableProperty]
    public partial ObservableCollection<Kontakt> Kontakte { get; set; } = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveKontaktCommand))]
    public partial Kontakt? SelectedKontakt { get; set; }

    [RelayCommand]
    private async Task AddKontaktAsync()
    {
        // A blank contact is appended and selected so it can be filled in at once.
        var neu = new Kontakt();
        Kontakte.Add(neu);
        SelectedKontakt = neu;
        await Task.CompletedTask;
    }

    [RelayCommand(CanExecute = nameof(CanRemoveKontakt))]
    private async Task RemoveKontaktAsync()
    {
        if (SelectedKontakt == null) return;
        Kontakte.Remove(SelectedKontakt);
        // Selection moves to the last remaining item, so removing B from A, B, C selects C; an
        // empty list clears the selection, which disables Remove.
        SelectedKontakt = Kontakte.Count > 0 ? Kontakte[^1] : null;

        await Task.CompletedTask;
    }

    private bool CanRemoveKontakt() => SelectedKontakt != null;
}
