/*
 * Builds in code the cell and editor controls for an invoice-entry view: text cells for article
 * number and designation, a warning mark for items that cannot be delivered, and editors for
 * quantity, unit and net unit price. Each control binds relative paths against its own
 * DataContext, except the unit editor, which takes its suggestion list from the enclosing
 * UserControl's DataContext. Brushes and the price converter come from resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using PersonalRechnung.Localization;

namespace PersonalRechnung.Views.Editoren;

/// <summary>
/// View für die Neuanlage von Rechnungen.
/// </summary>
public partial class RechnungCreateView : UserControl
{
    private Control BuildVorschlagItem()
    {
        var textBlock = new TextBlock();
        // A binding without a path shows the DataContext object itself, and the resource
        // observable keeps the foreground current if the brush resource changes.
        textBlock.Bind(TextBlock.TextProperty, new Binding());
        textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable("AppAccentActiveBrush"));
        return textBlock;
    }

    private Control BuildArtikelnummerZelle()
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding("Nummer"));
        textBlock.Bind(ToolTip.TipProperty, new Binding("BeschreibungKurz"));
        return textBlock;
    }

    private Control BuildBezeichnungZelle()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6d
        };

        var bezeichnung = new TextBlock();
        bezeichnung.Bind(TextBlock.TextProperty, new Binding("Bezeichnung"));
        bezeichnung.Bind(ToolTip.TipProperty, new Binding("Beschreibung"));
        panel.Children.Add(bezeichnung);

        var warnung = new TextBlock { Text = "⚠" };
        warnung.Bind(TextBlock.ForegroundProperty, warnung.GetResourceObservable("AppSemanticWarningBrush"));
        // The localization extension is run without a service provider and may yield either a
        // binding or a plain value, so both cases are handled below.
        var hinweis = new LocExtension("Artikel_Hinweis_NichtLieferbar").ProvideValue(null!);
        // A binding keeps the tooltip in step with the current language, while any other result is
        // set once as a fixed tip.
        if (hinweis is BindingBase hinweisBinding)
        {
            warnung.Bind(ToolTip.TipProperty, hinweisBinding);
        }
        else
        {
            ToolTip.SetTip(warnung, hinweis);
        }
        // The mark stays hidden unless the item's IstNichtLieferbar is true.
        warnung.Bind(Visual.IsVisibleProperty, new Binding("IstNichtLieferbar"));
        panel.Children.Add(warnung);

        return panel;
    }

    private Control BuildMengeEditor()
    {
        // Quantities run from 0 to 999999, and N0 shows them as whole numbers with group
        // separators.
        var upDown = new NumericUpDown
        {
            Width = 100d,
            Minimum = 0m,
            Maximum = 999999m,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FormatString = "N0",
            Margin = new Thickness(0d, 0d, 8d, 0d)
        };
        upDown.Bind(NumericUpDown.ValueProperty, new Binding("Menge") { Mode = BindingMode.TwoWay });
        return upDown;
    }

    private Control BuildEinheitEditor()
    {
        // A prefix length of 0 lets suggestions open on empty text, and Contains matches the typed
        // text anywhere in a suggestion.
        var autoComplete = new AutoCompleteBox
        {
            FilterMode = AutoCompleteFilterMode.Contains,
            IsTextCompletionEnabled = false,
            MinimumPrefixLength = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0d, 0d, 4d, 0d)
        };
        // The ancestor search skips the row's DataContext and reads the suggestion list from the
        // nearest UserControl.
        autoComplete.Bind(AutoCompleteBox.ItemsSourceProperty, new Binding("DataContext.EinheitenVorschlaege")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        autoComplete.Bind(AutoCompleteBox.TextProperty, new Binding("Einheit") { Mode = BindingMode.TwoWay });
        return autoComplete;
    }

    /// <summary>
    /// Display and edit cells each get a new control from the same factory, so both look and bind
    /// alike.
    /// </summary>
    private Control BuildEinzelpreisZelle()
    {
        return CreateEinzelpreisUpDown();
    }

    private Control BuildEinzelpreisEditZelle()
    {
        return CreateEinzelpreisUpDown();
    }

    private NumericUpDown CreateEinzelpreisUpDown()
    {
        var upDown = new NumericUpDown
        {
            Minimum = 0m,
            Maximum = 999999999m,
            Increment = 1m,
            FormatString = "N2",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0d, 0d, 8d, 0d)
        };
        upDown.Bind(NumericUpDown.ValueProperty, new Binding("EinzelNetto")
        {
            Mode = BindingMode.TwoWay,
            Converter = this.FindResource("MoneyToDecimalConverter") as IValueConverter
        });
        return upDown;
    }
}
