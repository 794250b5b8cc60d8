/*
 * Renders the reports PDF as a fixed sequence: title and export time, the open-items total, then
 * tables of overdue invoices, monthly revenue and incoming payments per account. Every section
 * moves the shared LayoutState.Y cursor down the page. Only Tabelle starts new pages, and it
 * repeats the column headers on each one. Each Render call opens and disposes its own LayoutState,
 * so one instance can render repeatedly.
 */
using System.Globalization;
using PersonalRechnungAvalonia.Models;
using Syncfusion.Pdf.Graphics;

namespace PersonalRechnung.Syncfusion.PdfLayout;

/// <summary>
/// Berichts-PDF (Syncfusion): Offene Posten, überfällige Rechnungen, Umsätze, Zahlungseingänge.
/// </summary>
public sealed class ReportsLayout
{
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
    private const float ContentBottom = PdfLayoutContext.ContentBottom;
    /// <summary>
    /// Data rows are 20 pt high; header rows and the space below headings use 22 pt.
    /// </summary>
    private const float RowHeight = 20f;
    private const float HeaderHeight = 22f;

    private readonly string? _marke;

    public ReportsLayout(string? marke = null) => _marke = marke;

    public byte[] Render(BerichtPdfPayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // The brand value becomes the document's creator metadata, and the author is left unset.
        using var s = PdfLayoutContext.Begin("Berichte", null, _marke);

        s.Graphics.DrawString("Berichte", s.Title, s.TextBrush, PdfLayoutContext.Margin, s.Y);
        s.Y += 30f;
        // ExportedAt is converted to local time and shown with the German short date-time pattern.
        s.Graphics.DrawString("Erstellt am: " + payload.ExportedAt.LocalDateTime.ToString("g", De), s.Small, s.MutedBrush, PdfLayoutContext.Margin, s.Y);
        s.Y += HeaderHeight;

        Abschnitt(s, "Offene Posten");
        s.Y += 2f;
        s.Graphics.DrawString("Gesamt:", s.BodyBold, s.TextBrush, PdfLayoutContext.Margin, s.Y);
        // The amount is drawn 5 pt after the measured width of the bold label, so it follows the
        // label on the same line.
        var gesamtBreite = s.BodyBold.MeasureString("Gesamt:").Width;
        s.Graphics.DrawString(PdfLayoutContext.Euro(payload.OffenePostenGesamt), s.Body, s.TextBrush, PdfLayoutContext.Margin + gesamtBreite + 5f, s.Y);
        s.Y += 24f;

        Abschnitt(s, "Überfällige Rechnungen");
        // Column widths 110 + 181.89 + 70 + 40 + 80 = 481.89 equal ContentWidth, so the table
        // spans exactly from margin to margin.
        Tabelle(s,
            [
                new Column("Rechnungsnummer", 110, PdfTextAlignment.Left),
                new Column("Kunde", 181.89f, PdfTextAlignment.Left),
                new Column("Fälligkeit", 70, PdfTextAlignment.Left),
                new Column("Tage", 40, PdfTextAlignment.Right),
                new Column("Offen", 80, PdfTextAlignment.Right)
            ],
            payload.UeberfaelligeRechnungen.Select(r => new[]
            {
                r.Rechnungsnummer,
                r.Kunde,
                PdfLayoutContext.DatumIso(r.Faelligkeit),
                r.TageUeberfaellig.ToString(De),
                PdfLayoutContext.Euro(r.Offen)
            }).ToList());

        // In small-business mode the revenue heading says price instead of gross.
        Abschnitt(s, payload.IsKleinunternehmerModus ? "Umsatz pro Monat (Preis)" : "Umsatz pro Monat (Brutto)");
        Tabelle(s,
            [
                new Column("Jahr", 100, PdfTextAlignment.Left),
                new Column("Monat", 150, PdfTextAlignment.Left),
                new Column("Umsatz", 231.89f, PdfTextAlignment.Right)
            ],
            payload.UmsatzProMonat.Select(r => new[]
            {
                r.Jahr.ToString(De),
                r.Monat.ToString(De),
                PdfLayoutContext.Euro(r.Umsatz)
            }).ToList());

        Abschnitt(s, "Zahlungseingänge pro Konto");
        Tabelle(s,
            [
                new Column("Konto", 200, PdfTextAlignment.Left),
                new Column("Typ", 121.89f, PdfTextAlignment.Left),
                new Column("Eingänge", 80, PdfTextAlignment.Right),
                new Column("Kontostand", 80, PdfTextAlignment.Right)
            ],
            payload.ZahlungseingaengeProKonto.Select(r => new[]
            {
                r.Konto,
                r.KontoTyp,
                PdfLayoutContext.Euro(r.Zahlungseingaenge),
                PdfLayoutContext.Euro(r.Kontostand)
            }).ToList());

        return s.Save();
    }

    private static void Abschnitt(LayoutState s, string titel)
    {
        // Adds 10 pt above the heading and 22 pt below it; no page-break check happens here.
        s.Y += 10f;
        s.Graphics.DrawString(titel, s.Heading, s.TextBrush, PdfLayoutContext.Margin, s.Y);
        s.Y += HeaderHeight;
    }

    private static void Tabelle(LayoutState s, Column[] columns, IReadOnlyList<string[]> zeilen)
    {
        // An empty list produces a muted placeholder instead of a table with only a header.
        if (zeilen.Count == 0)
        {
            s.Graphics.DrawString("keine Daten", s.Small, s.MutedBrush, PdfLayoutContext.Margin, s.Y);
            s.Y += 24f;
            return;
        }

        // The first header is drawn without a space check; only data rows trigger a page break.
        PdfLayoutContext.DrawRow(s, columns, HeaderHeight, s.BodyBold, s.HeaderBrush, s.TextBrush, isHeader: true);
        foreach (var zeile in zeilen)
        {
            // Example: with Y at 770, 770 + 20 = 790 exceeds about 785.2. A new page starts at Y ≈
            // 56.69, the header is repeated, and the row follows at about 78.69.
            if (s.Y + RowHeight > ContentBottom)
            {
                s.NewPage();
                PdfLayoutContext.DrawRow(s, columns, HeaderHeight, s.BodyBold, s.HeaderBrush, s.TextBrush, isHeader: true);
            }

            PdfLayoutContext.DrawRow(s, columns, RowHeight, s.Body, background: null, s.TextBrush, zeile);
        }

        // Extra gap before the next section.
        s.Y += 8f;
    }
}
