/*
 * Holds paging state (current page, page size, total entry count) with a derived page count and
 * four navigation commands generated by the CommunityToolkit source generators. Changing
 * PageNumber or TotalCount raises change notifications for the derived properties and refreshes
 * each command's CanExecute, so bound buttons enable and disable with the current position.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PersonalRechnung.Localization;

namespace PersonalRechnung.ViewModels.Controls;

public partial class PagerViewModel : ObservableObject
{
	[ObservableProperty]
	public partial int PageNumber { get; set; } = 1;

	[ObservableProperty]
	public partial int PageSize { get; set; } = 20;

	[ObservableProperty]
	public partial int TotalCount { get; set; } = 0;

	/// <summary>
	/// Rounds up: 45 entries at 20 per page gives 3 pages. With zero entries the result is 0 pages,
	/// so CanGoNext stays false on page 1.
	/// </summary>
	public int TotalPages => PageSize > 0 ? (int)Math.Ceiling((double)TotalCount / PageSize) : 1;

	public string TotalCountText => AppText.Format("Pager_EntriesFormat", TotalCount);

	public bool CanGoFirst => PageNumber > 1;
	public bool CanGoPrev => PageNumber > 1;
	public bool CanGoNext => PageNumber < TotalPages;
	public bool CanGoLast => PageNumber < TotalPages;

	[RelayCommand(CanExecute = nameof(CanGoFirst))]
	private void GoFirst() => PageNumber = 1;

	[RelayCommand(CanExecute = nameof(CanGoPrev))]
	private void GoPrev() => PageNumber = Math.Max(1, PageNumber - 1);

	[RelayCommand(CanExecute = nameof(CanGoNext))]
	private void GoNext() => PageNumber = Math.Min(TotalPages, PageNumber + 1);

	[RelayCommand(CanExecute = nameof(CanGoLast))]
	private void GoLast() => PageNumber = TotalPages;

	partial void OnPageNumberChanged(int value)
	{
		OnPropertyChanged(nameof(CanGoFirst));
		OnPropertyChanged(nameof(CanGoPrev));
		OnPropertyChanged(nameof(CanGoNext));
		OnPropertyChanged(nameof(CanGoLast));
		GoFirstCommand.NotifyCanExecuteChanged();
		GoPrevCommand.NotifyCanExecuteChanged();
		GoNextCommand.NotifyCanExecuteChanged();
		GoLastCommand.NotifyCanExecuteChanged();
	}

	/// <summary>
	/// A new TotalCount changes TotalPages, so the forward commands must be re-evaluated here as
	/// well, not only on page changes.
	/// </summary>
	partial void OnTotalCountChanged(int value)
	{
		OnPropertyChanged(nameof(TotalPages));
		OnPropertyChanged(nameof(TotalCountText));
		OnPropertyChanged(nameof(CanGoFirst));
		OnPropertyChanged(nameof(CanGoPrev));
		OnPropertyChanged(nameof(CanGoNext));
		OnPropertyChanged(nameof(CanGoLast));
		GoFirstCommand.NotifyCanExecuteChanged();
		GoPrevCommand.NotifyCanExecuteChanged();
		GoNextCommand.NotifyCanExecuteChanged();
		GoLastCommand.NotifyCanExecuteChanged();
	}
}
