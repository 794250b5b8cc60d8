/*
 * Shows an image read from the file path held in LogoPath. Each change of that property reloads
 * the bitmap. A blank, missing or unreadable path clears the image rather than throwing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using System.IO;

namespace PersonalRechnung
{
    public partial class LogoDisplay : UserControl
    {
        public static readonly StyledProperty<string?> LogoPathProperty =
            AvaloniaProperty.Register<LogoDisplay, string?>(nameof(LogoPath));

        public string? LogoPath
        {
            get => GetValue(LogoPathProperty);
            set => SetValue(LogoPathProperty, value);
        }

        public LogoDisplay()
        {
            InitializeComponent();
            // The image is loaded only when LogoPath changes, so a path assigned in markup or by a
            // binding after construction is what first fills it.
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
            // Checking File.Exists first handles the usual missing-file case without an exception.
            // The catch below still covers files that exist but cannot be decoded as images.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                LogoImage.Source = null;
                return;
            }
            try
            {
                LogoImage.Source = new Bitmap(path);
            }
            catch
            {
                LogoImage.Source = null;
            }
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
