/*
 * Saves an invoice PDF that the caller has already rendered. A target path comes from the Avalonia
 * save dialog, or from a fallback folder when there is no desktop main window. When the EN16931
 * feature is enabled, an XML file is exported and embedded into the PDF bytes before anything is
 * written. The call order is fixed: the output is stored as a document artifact, then the PDF is
 * written, then the XML is copied next to it, and last the export path is registered against the
 * artifact's id. A canceled dialog or a declined overwrite returns Canceled before any XML,
 * artifact or file is created.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using PersonalRechnung.Core.Licensing;
using PersonalRechnung.Core.Models;
using PersonalRechnung.Localization;
using PersonalRechnung.Printing;

namespace PersonalRechnung.Services;

public sealed class PdfInvoiceSaveService : IPdfInvoiceSaveService
{
    private readonly IEInvoiceExportService _eInvoiceExportService;
    private readonly IFeatureGate _featureGate;
    /// <summary>
    /// Stores each output as a document artifact, and later records the file path it was exported
    /// to under the artifact's id.
    /// </summary>
    private readonly IDokumentArtefaktService _artefakte;
    private readonly IAusgabePfadService _ausgabePfade;

    public PdfInvoiceSaveService(
        IEInvoiceExportService eInvoiceExportService,
        IFeatureGate featureGate,
        IDokumentArtefaktService artefakte,
        IAusgabePfadService ausgabePfade)
    {
        _eInvoiceExportService = eInvoiceExportService;
        _featureGate = featureGate;
        _artefakte = artefakte;
        _ausgabePfade = ausgabePfade;
    }

    public async Task<PdfInvoiceSaveResult> SaveInvoicePdfAsync(
        Rechnung rechnung,
        EigeneDaten eigeneDaten,
        byte[] pdfBytes,
        string suggestedFileName,
        CancellationToken ct = default)
    {
        // The picker returns null when the dialog is dismissed, the pick has no local path, or the
        // user declines to overwrite, so nothing below runs in those cases.
        string? outputPath = await PickPdfSavePathAsync(suggestedFileName);
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            return PdfInvoiceSaveResult.Canceled();
        }

        // When the gate is off, finalBytes stays the caller's pdfBytes and generatedXmlPath stays
        // null, so there is no embedding, no XML in the artifact and no sidecar.
        var erzeugtErechnung = ShouldGenerateZugferdSidecar();
        string? generatedXmlPath = null;
        var finalBytes = pdfBytes;

        if (erzeugtErechnung)
        {
            generatedXmlPath = await _eInvoiceExportService.ExportEN16931Async(
                rechnung,
                eigeneDaten,
                ct);

            // Throws before the artifact or the PDF exists, so with the feature on a PDF without
            // its structured data is not saved.
            if (string.IsNullOrWhiteSpace(generatedXmlPath) || !File.Exists(generatedXmlPath))
            {
                throw new InvalidOperationException(AppText.Get("Pdf_Error_En16931Xml"));
            }

            // 1) Strukturdaten in PDF einbetten
            finalBytes = ZugferdPdfProcessor.Embed(generatedXmlPath, pdfBytes);
        }

        // The artifact is stored before the file write, so if WriteAllBytesAsync throws, the
        // artifact already exists but RegistriereExportAsync is never reached.
        var ablage = await DokumentiereAsync(
            rechnung, finalBytes, generatedXmlPath, erzeugtErechnung, ct);

        // Overwrites an existing file; on the fallback path with no desktop window, this happens
        // without any confirmation.
        await File.WriteAllBytesAsync(outputPath, finalBytes, ct);

        if (generatedXmlPath is not null)
        {
            // 2) Zusätzlich XML als Sidecar im Zugferd-Unterordner ablegen
            await SaveZugferdSidecarAsync(generatedXmlPath, outputPath, ct);
        }

        // ablage.Artefakt.Id comes from AblegenAsync above; this links that stored artifact to the
        // path the user chose.
        await _artefakte.RegistriereExportAsync(ablage.Artefakt.Id, outputPath, ct);
        PdfSavePathService.SaveLastFolderFromFilePath(outputPath);

        return PdfInvoiceSaveResult.Saved(outputPath);
    }

    // Jede Ausgabe wird als Dokument-Artefakt abgelegt — auch ohne ZUGFeRD.
    private async Task<DokumentAblage> DokumentiereAsync(
        Rechnung rechnung,
        byte[] pdfBytes,
        string? xmlPfad,
        bool erzeugtErechnung,
        CancellationToken ct)
    {
        // Reads the XML back from disk, so the artifact holds the same bytes that were embedded;
        // with no path or a missing file, XmlInhalt is null.
        byte[]? xmlBytes = xmlPfad is not null && File.Exists(xmlPfad)
            ? await File.ReadAllBytesAsync(xmlPfad, ct).ConfigureAwait(false)
            : null;

        // A null invoice number becomes an empty Belegnummer and a blank customer name becomes
        // null; the profile label is set only when the XML was generated.
        return await _artefakte.AblegenAsync(new DokumentArtefaktAnfrage(
            DocumentKind.Rechnung,
            Belegnummer: rechnung.Rechnungsnummer ?? string.Empty,
            PdfInhalt: pdfBytes,
            BelegId: rechnung.Id,
            KundeId: rechnung.KundeId,
            Kundenname: string.IsNullOrWhiteSpace(rechnung.Kundenname) ? null : rechnung.Kundenname,
            ERechnungProfil: erzeugtErechnung ? "ZUGFeRD 2.3 EN16931 (Comfort)" : null,
            XmlInhalt: xmlBytes), ct).ConfigureAwait(false);
    }

    private bool ShouldGenerateZugferdSidecar()
    {
        return _featureGate.IsEnabled(FeatureIds.EInvoiceEN16931);
    }

    /// <summary>
    /// Example: the PDF D:\Out\RE-1001.pdf gets the sidecar D:\Out\Zugferd\RE-1001_EN16931.xml; a
    /// missing source XML or a path with no directory part returns without writing anything.
    /// </summary>
    private static async Task SaveZugferdSidecarAsync(string generatedXmlPath, string pdfPath, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(generatedXmlPath) || !File.Exists(generatedXmlPath))
        {
            return;
        }

        var pdfDir = Path.GetDirectoryName(pdfPath);
        if (string.IsNullOrWhiteSpace(pdfDir))
        {
            return;
        }

        var sidecarDir = Path.Combine(pdfDir, "Zugferd");
        // CreateDirectory does nothing if the folder already exists, so repeated saves reuse it.
        Directory.CreateDirectory(sidecarDir);

        var xmlDateiname = Path.GetFileNameWithoutExtension(pdfPath) + "_EN16931.xml";
        var ziel = Path.Combine(sidecarDir, xmlDateiname);

        await using var sourceXml = new FileStream(
            generatedXmlPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);

        // FileMode.Create truncates any sidecar of the same name from an earlier save of this PDF.
        await using var targetXml = new FileStream(
            ziel,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None);

        await sourceXml.CopyToAsync(targetXml, ct);
    }

    /// <summary>
    /// The fallback folder is the configured folder for invoices if a base path is set, otherwise
    /// the default folder; it is the start folder for the dialog and also the folder of the path
    /// returned when no dialog can be shown.
    /// </summary>
    private async Task<string?> PickPdfSavePathAsync(string suggestedFileName)
    {
        var fallbackFolder = _ausgabePfade.BasisKonfiguriert
            ? _ausgabePfade.OrdnerFuer(DocumentKind.Rechnung)
            : PdfSavePathService.GetDefaultFolder();
        var fallbackPath = Path.Combine(fallbackFolder, suggestedFileName);

        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop
            || desktop.MainWindow?.StorageProvider is not { } storageProvider)
        {
            return fallbackPath;
        }

        IStorageFolder? startFolder = null;
        // A folder that cannot be resolved only means the dialog opens without a start location,
        // so any exception here is swallowed.
        try
        {
            startFolder = await storageProvider.TryGetFolderFromPathAsync(fallbackFolder);
        }
        catch
        {
            startFolder = null;
        }

        var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = AppText.Get("Pdf_Dialog_SpeichernUnter"),
            SuggestedFileName = suggestedFileName,
            SuggestedStartLocation = startFolder,
            FileTypeChoices = new List<FilePickerFileType>
            {
                new("PDF")
                {
                    Patterns = new List<string> { "*.pdf" }
                }
            }
        });

        // A pick without a local file-system path is treated the same as a canceled dialog.
        var localPath = file?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(localPath))
        {
            return null;
        }

        // Only an existing file triggers the prompt; a No answer turns into null and thus into a
        // Canceled result.
        if (File.Exists(localPath) && !await ConfirmOverwriteAsync(localPath))
        {
            return null;
        }

        return localPath;
    }

    /// <summary>
    /// Shows a modal Yes/No window over the main window and returns true only when the overwrite
    /// button is clicked; without a main window it returns true and overwriting is allowed.
    /// </summary>
    private static async Task<bool> ConfirmOverwriteAsync(string path)
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop
            || desktop.MainWindow is null)
        {
            return true;
        }

        var owner = desktop.MainWindow;
        var result = new TaskCompletionSource<bool>();

        var dialog = new Window
        {
            Width = 520,
            Height = 180,
            CanResize = false,
            Title = AppText.Get("Pdf_Dialog_UeberschreibenFrage"),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(16),
                Spacing = 12,
                Children =
                {
                    new TextBlock
                    {
                        Text = AppText.Get("Pdf_Dialog_UeberschreibenText"),
                        TextWrapping = TextWrapping.Wrap
                    },
                    new TextBlock
                    {
                        Text = path,
                        TextWrapping = TextWrapping.Wrap
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 10,
                        Children =
                        {
                            new Button
                            {
                                Content = AppText.Get("Common_Abbrechen"),
                                MinWidth = 100,
                                Name = "CancelButton"
                            },
                            new Button
                            {
                                Content = AppText.Get("Pdf_Dialog_Ueberschreiben"),
                                MinWidth = 120,
                                Name = "OverwriteButton"
                            }
                        }
                    }
                }
            }
        };

        // The buttons are found by their position in the tree built above; if that layout changes,
        // no click handlers are attached and only the Closed handler sets false.
        if (dialog.Content is StackPanel root
            && root.Children.Count >= 3
            && root.Children[2] is StackPanel actions
            && actions.Children.Count >= 2
            && actions.Children[0] is Button cancelButton
            && actions.Children[1] is Button overwriteButton)
        {
            cancelButton.Click += (_, _) =>
            {
                // The result is set before Close, so the later TrySetResult(false) in the Closed
                // handler has no effect.
                result.TrySetResult(false);
                dialog.Close();
            };

            overwriteButton.Click += (_, _) =>
            {
                result.TrySetResult(true);
                dialog.Close();
            };
        }

        // Closing the window by its title bar or Escape yields false, so the file is kept.
        dialog.Closed += (_, _) => result.TrySetResult(false);

        // ShowDialog completes once the window is closed, and by then one of the handlers has
        // already set the result.
        await dialog.ShowDialog(owner);
        return await result.Task;
    }
}
