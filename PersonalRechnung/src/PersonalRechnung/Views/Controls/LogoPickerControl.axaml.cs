/*
 * Lets the user pick a logo image by pressing on the control and previews it in a named Image. A
 * pick writes the chosen path into LogoPath, and that property's change event loads the bitmap.
 * Because the two steps are linked only through the property, a path set by a binding refreshes
 * the preview the same way.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using System.IO;

namespace PersonalRechnung
{
    public partial class LogoPickerControl : UserControl
    {
        public static readonly StyledProperty<string?> LogoPathProperty =
            AvaloniaProperty.Register<LogoPickerControl, string?>(nameof(LogoPath));

        public string? LogoPath
        {
            get => GetValue(LogoPathProperty);
            set => SetValue(LogoPathProperty, value);
        }

        private Image? _logoImage;

        public LogoPickerControl()
        {
            InitializeComponent();
            // This lookup must follow InitializeComponent, since the named Image exists only once
            // the markup is loaded. If it is not found, the field stays null and LoadImage does
            // nothing.
            _logoImage = this.FindControl<Image>("LogoImage");
            PropertyChanged += LogoDisplay_PropertyChanged;
        }

        private void LogoDisplay_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == LogoPathProperty)
            {
                LoadImage((string?)e.NewValue);
            }
        }

        private void LoadImage(string? path)
        {
            if (_logoImage == null) return;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                _logoImage.Source = null;
                return;
            }
            try
            {
                _logoImage.Source = new Bitmap(path);
            }
            catch
            {
                _logoImage.Source = null;
            }
        }

        private async void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            var topLevel = TopLevel.GetTopLevel(this);
            // Returns quietly when the control has no top level or storage provider, for example
            // before it is attached to a window.
            if (topLevel?.StorageProvider == null) return;
            IStorageProvider storageProvider = topLevel.StorageProvider;

            var options = new FilePickerOpenOptions
            {
                Title = PersonalRechnung.Localization.AppText.Get("LogoPicker_Title"),
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType(PersonalRechnung.Localization.AppText.Get("LogoPicker_FileType_Images"))
                    {
                        Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp" }
                    }
                }
            };

            // A cancelled dialog gives an empty list, so LogoPath keeps its old value.
            var result = await storageProvider.OpenFilePickerAsync(options);
            if (result != null && result.Count > 0)
            {
                LogoPath = result[0].Path.LocalPath;
            }
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
