/*
 * Lets the user choose one image file through the injected Avalonia storage provider and returns
 * its local path, or an empty string when nothing is picked.
 */
using Avalonia.Platform.Storage;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PersonalRechnung.ViewModels.Controls;

public partial class LogoPickerViewModel : ObservableObject
{
		private readonly IStorageProvider _storageProvider;

		[ObservableProperty]
		private string _logoPath;

		public LogoPickerViewModel(IStorageProvider storageProvider)
		{
				_storageProvider = storageProvider;
		}

		[RelayCommand]
		public async Task<string> PickLogoAsync()
		{
				var files = await _storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
				{
						Title = "Logo auswählen",
						AllowMultiple = false,
						FileTypeFilter = new[]
					   {
					   new FilePickerFileType("Bilder")
							{
								Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.svg" }
							}
					   }
				});

				// A cancelled dialog yields no files, so the empty-string result below stands for
				// nothing chosen; this method does not set LogoPath itself.
				if (files != null && files.Count > 0)
				{
						return files[0].Path.LocalPath;
				}
		return string.Empty;
	}
}
