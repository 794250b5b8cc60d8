/*
 * Builds an invoice PDF by drawing sections from top to bottom onto the LayoutState returned by
 * Begin. The sections are sender and invoice details, customer, optional intro text, the position
 * table, totals, cash discount and the payment footer, followed by an optional free-version note
 * and an optional embedded XML attachment. Every Draw step starts at the shared s.Y cursor and
 * moves it below what it drew, so the call order fixes the vertical layout. The small-business
 * flag from the constructor switches the table columns, the totals block and the tax lines in the
 * header and footer. Only the position table starts new pages, and it repeats its header row on
 * each new page.
 */
using PersonalRechnung.Core.Models;
using Syncfusion.Drawing;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Interactive;
using static PersonalRechnung.Syncfusion.PdfLayout.PdfLayoutContext;

namespace PersonalRechnung.Syncfusion.PdfLayout;

/// <summary>
/// Ordnet die Rechnung auf der PDF-Seite an (Absenderdaten oben links,
/// Rechnungsdaten rechts daneben, Kunde, Positionstabelle, Zusammenfassung,
/// Bankdaten) und gibt das gerenderte Dokument als <see cref="byte"/>[] zurück.
/// </summary>
public sealed class InvoiceLayout
{
    /// <summary>
    /// Page geometry in points shared by all sections. Margin + ContentWidth = 538.587, which is
    /// also where the right header column ends (355.467 + 183.120).
    /// </summary>
    private const float Margin = 56.692917f;
    private const float ContentWidth = 481.8942f;
    /// <summary>
    /// Lowest Y a table row may reach. A row that would end below it is moved to a new page.
    /// </summary>
    private const float ContentBottom = 785.1971f;

    private const string ZugferdXmlFileName = "factur-x.xml";

    /// <summary>
    /// Standard-Freivermerk für die Gratisversion: erscheint im PDF als sichtbarer
    /// Text unter dem Footer.
    /// </summary>
    public const string StandardFreiVermerkText = "Erstellt mit der kostenlosen Version.";

    /// <summary>
    /// Set once in the constructor. When true, the table uses the reduced column set, the totals
    /// show a single gross amount, the footer shows the § 19 note instead of the tax hint, and the
    /// header leaves out the USt-IdNr.
    /// </summary>
    private readonly bool _istKleinunternehmer;
    private readonly string? _marke;

    public InvoiceLayout(bool istKleinunternehmer, string? marke = null)
    {
        _istKleinunternehmer = istKleinunternehmer;
        _marke = marke;
    }

    /// <summary>
    /// A call that passes only the flag binds to this overload rather than the one with the
    /// optional parameter, so _marke stays null.
    /// </summary>
    public InvoiceLayout(bool istKleinunternehmer)
    {
        _istKleinunternehmer = istKleinunternehmer;
    }

    /// <summary>
    /// Erzeugt die Rechnung als PDF. Wenn <paramref name="zugferdXml"/>
    /// gesetzt ist, wird das ZUGFeRD-XML als Anhang eingebettet. Mit
    /// <paramref name="zeigeFreiVermerk"/> erscheint ein zentrierter
    /// Freivermerk unter dem Footer (Gratisversion).
    /// </summary>
    public byte[] Render(
        Rechnung rechnung,
        EigeneDaten eigene,
        bool zeigeFreiVermerk = false,
        byte[]? zugferdXml = null,
        string zugferdXmlFileName = ZugferdXmlFileName,
        string? freiVermerkText = null)
    {
        ArgumentNullException.ThrowIfNull(rechnung);
        ArgumentNullException.ThrowIfNull(eigene);

        // Begin supplies the fonts, brushes, page and Y cursor used by every step below. The using
        // disposes the state after Save has produced the returned bytes.
        using var s = Begin($"Rechnung {rechnung.Rechnungsnummer}", eigene.Name, _marke);
        var f = s.Body;
        var fBold = s.BodyBold;
        var fSmall = s.Small;
        var fFooter = s.Footer;
        var fTitle = s.Title;
        var brush = s.TextBrush;
        var muted = s.MutedBrush;
        var light = s.LightBrush;
        var headerBrush = s.HeaderBrush;

        // Order matters: each call starts at the current s.Y and leaves it below what it drew.
        DrawHeader(s, rechnung, eigene, f, fBold, fSmall, fTitle, brush, _istKleinunternehmer);
        DrawCustomer(s, rechnung, f, fBold);
        if (!string.IsNullOrWhiteSpace(eigene.FloskelRechnung))
        {
            // The intro paragraph gets 6 points of space above it. When the text is blank, neither
            // the gap nor the paragraph is added.
            s.Y += 6;
            DrawParagraph(s, eigene.FloskelRechnung, f, ContentWidth);
        }
        DrawPositionsTable(s, rechnung, f, fBold, fSmall, headerBrush, brush);
        DrawSummary(s, rechnung, f, fBold);
        DrawSkonto(s, rechnung, f);
        DrawFooter(s, rechnung, eigene, fFooter, muted, fBold, _istKleinunternehmer);

        if (zeigeFreiVermerk)
        {
            // The note is placed 60 points below the last footer or note line. The custom text is
            // used unless it is null or whitespace.
            s.Y += 60f;
            DrawCentered(s,
                string.IsNullOrWhiteSpace(freiVermerkText) ? StandardFreiVermerkText : freiVermerkText,
                fSmall, light, 12f);
        }

        // Null and empty arrays both skip the attachment, so no zero-length file is embedded.
        if (zugferdXml is { Length: > 0 })
        {
            PdfAttachmentCollection attachments = s.Document.Attachments;
            // The file name defaults to factur-x.xml, and the attachment is marked as an
            // alternative representation of the document.
            PdfAttachment attachment = new(zugferdXmlFileName, zugferdXml)
            {
                MimeType = "text/xml",
                Description = "Rechnung (EN16931, Factur-X)",
                Relationship = PdfAttachmentRelationship.Alternative
            };
            attachments.Add(attachment);
        }

        return s.Save();
    }

    private static void DrawHeader(
        LayoutState s,
        Rechnung rechnung,
        EigeneDaten eigene,
        PdfFont f,
        PdfFont fBold,
        PdfFont fSmall,
        PdfFont title,
        PdfBrush brush,
        bool istKleinunternehmer)
    {
        const float margin = Margin;
        const float rightX = 355.46735f;
        const float rightWidth = 183.11978f;

        Adresse addr = eigene.Adresse;
        // Each entry takes one 13.2-point line even when its text is empty, so the blank entry and
        // a missing country still leave a gap. The web, tax number and VAT ID lines are appended
        // only when they have content.
        var left = new List<(string Text, PdfFont Font)>
        {
            (eigene.Name, fBold),
            ((addr.Strasse + " " + addr.Hausnummer).Trim(), f),
            ((addr.Plz + " " + addr.Ort).Trim(), f),
            (addr.Land ?? string.Empty, f),
            ("", f),
            ("Telefon: " + eigene.Telefon, f),
            ("E-Mail: " + eigene.Email, f),
        };
        if (!string.IsNullOrWhiteSpace(eigene.Webseite)) left.Add(("Web: " + eigene.Webseite, f));
        if (!string.IsNullOrWhiteSpace(eigene.Steuerangaben?.Steuernummer))
            left.Add(("Steuernummer: " + eigene.Steuerangaben!.Steuernummer!, f));
        // Small businesses never show the VAT ID, even when one is stored.
        if (!istKleinunternehmer && !string.IsNullOrWhiteSpace(eigene.Steuerangaben?.UstId))
            left.Add(("USt-IdNr.: " + eigene.Steuerangaben!.UstId!, f));

        // Both columns start at the same Y and advance separate cursors, and the section ends 20
        // points below whichever column is taller. Example: seven left lines end at 7 × 13.2 =
        // 92.4, while the title plus four right lines end at 28 + 52.8 = 80.8, so s.Y moves down
        // by 92.4 + 20 = 112.4.
        float leftY = s.Y;
        foreach ((string Text, PdfFont Font) in left)
        {
            if (Text.Length > 0) s.Graphics.DrawString(Text, Font, brush, new PointF(margin, leftY));
            leftY += 13.2f;
        }

        float ry = s.Y;
        // Right-aligns one line in the right column and advances only ry, not s.Y.
        void RightLine(string text, PdfFont font)
        {
            DrawAligned(s.Graphics, text, font, brush, rightX, ry, rightWidth, 14,
                PdfTextAlignment.Right);
            ry += 13.2f;
        }

        DrawAligned(s.Graphics, "Rechnung", title, brush, rightX, ry, rightWidth, 26,
            PdfTextAlignment.Right);
        ry += 28;
        RightLine("Nr. " + rechnung.Rechnungsnummer, fBold);
        RightLine("Datum: " + FormatDate(rechnung.Datum), f);
        if (rechnung.Lieferdatum is not null)
            RightLine("Leistungsdatum: " + FormatDate(rechnung.Lieferdatum), f);
        // Immediate payment takes the place of the due-date line, so no due date is printed when
        // SofortOhneAbzug is set.
        if (rechnung.SofortOhneAbzug)
            RightLine("Zahlbar sofort ohne Abzug", fBold);
        else if (rechnung.Faelligkeitsdatum is not null)
            RightLine("Fällig bis: " + FormatDate(rechnung.Faelligkeitsdatum), f);

        s.Y = Math.Max(leftY, ry) + 20;
    }

    private static void DrawCustomer(
        LayoutState s,
        Rechnung rechnung,
        PdfFont f,
        PdfFont fBold)
    {
        const float margin = Margin;
        // Whitespace-only lines are skipped without advancing s.Y, so missing address parts leave
        // no blank rows.
        void Line(string text, PdfFont font)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            s.Graphics.DrawString(text, font, s.TextBrush, new PointF(margin, s.Y));
            s.Y += 13.2f;
        }

        Kunde? k = rechnung.Kunde;
        Adresse? adr = k?.Postadresse;
        Line(k?.Name ?? "", fBold);
        // With no customer or no address, the concatenation yields a single space, which Trim
        // reduces to empty and Line then skips.
        Line((adr?.Strasse + " " + adr?.Hausnummer).Trim(), f);
        Line((adr?.Plz + " " + adr?.Ort).Trim(), f);
        Line(adr?.Land ?? "", f);
        // The contact line is drawn only when an Ansprechpartner object exists, and it sits 5
        // points below the address block.
        if (k?.Ansprechpartner is { } p)
        {
            s.Y += 5;
            Line(("z. Hd. " + p.Vorname + " " + p.Nachname).Trim(), f);
        }
        s.Y += 6.8f;
    }

    private void DrawPositionsTable(
        LayoutState s,
        Rechnung rechnung,
        PdfFont f,
        PdfFont fBold,
        PdfFont fSmall,
        PdfBrush headerBrush,
        PdfBrush textBrush)
    {
        // Both column sets add up to 481.89, matching ContentWidth, so the last column ends on the
        // right margin. The sums are 30+231.89+50+60+110 and 26+150+40+45+60+55+35+70.89.
        Column[] columns = _istKleinunternehmer
            ? new[]
            {
                new Column("Pos", 30, PdfTextAlignment.Left),
                new Column("Bezeichnung", 231.89f, PdfTextAlignment.Left),
                new Column("Menge", 50, PdfTextAlignment.Right),
                new Column("Einheit", 60, PdfTextAlignment.Left),
                new Column("Betrag", 110, PdfTextAlignment.Right)
            }
            : new[]
            {
                new Column("Pos", 26, PdfTextAlignment.Left),
                new Column("Bezeichnung", 150, PdfTextAlignment.Left),
                new Column("Menge", 40, PdfTextAlignment.Right),
                new Column("Einheit", 45, PdfTextAlignment.Left),
                new Column("Einzelpreis", 60, PdfTextAlignment.Right),
                new Column("Rabatt", 55, PdfTextAlignment.Right),
                new Column("MwSt", 35, PdfTextAlignment.Right),
                new Column("Summe", 70.89f, PdfTextAlignment.Right)
            };

        s.Y += 8;
        DrawRow(s, columns, 22, fBold, headerBrush, textBrush, null, isHeader: true);

        // Rows are sorted by description, case-insensitively in the current culture, and Pos
        // numbers follow this sorted order rather than the input order.
        var positionen = rechnung.Positionen
            .OrderBy(p => p.Bezeichnung, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        for (int i = 0; i < positionen.Count; i++)
        {
            // Checked before each row: if a 20-point row would pass ContentBottom, a new page
            // starts and the header row is drawn again there.
            if (s.Y + 20 > ContentBottom)
            {
                s.NewPage();
                DrawRow(s, columns, 22, fBold, headerBrush, textBrush, null, isHeader: true);
            }

            Position p = positionen[i];
            // Each values array needs one entry per column in column order, because DrawRow reads
            // werte by column index.
            string[] values = _istKleinunternehmer
                ? new[]
                {
                    (i + 1).ToString(De), p.Bezeichnung, p.Menge.ToString("N0", De), p.Einheit,
                    Euro(p.Summe)
                }
                : new[]
                {
                    (i + 1).ToString(De), p.Bezeichnung, p.Menge.ToString("N0", De), p.Einheit,
                    Euro(p.EinzelNetto), Euro(p.Rabatt),
                    p.SteuersatzProzent.ToString("N0", De) + " %", Euro(p.Summe)
                };

            DrawRow(s, columns, 20, f, null, textBrush, values);
        }

        s.Y += 0;
    }

    /// <summary>
    /// Draws one row across all columns. It fills the optional background, then places each cell's
    /// text inset 4 points on both sides of its column. Afterwards it moves s.Y down by height and
    /// rules a line at the new Y, using HeaderPen for header rows. Header rows take the column
    /// titles and ignore werte; data rows need a non-null werte with at least as many entries as
    /// there are columns.
    /// </summary>
    private static void DrawRow(
        LayoutState s,
        Column[] columns,
        float height,
        PdfFont font,
        PdfBrush? background,
        PdfBrush textBrush,
        string?[]? werte = null,
        bool isHeader = false)
    {
        const float margin = Margin;
        const float contentWidth = ContentWidth;

        if (background is not null)
            s.Graphics.DrawRectangle(background, new RectangleF(margin, s.Y, contentWidth, height));

        float x = margin;
        for (int j = 0; j < columns.Length; j++)
        {
            Column column = columns[j];
            string text = isHeader ? column.Title : werte![j]!;
            DrawAligned(s.Graphics, text, font, textBrush, x + 4, s.Y,
                column.Width - 8, height, column.Alignment);
            x += column.Width;
        }

        s.Y += height;
        s.Graphics.DrawLine(isHeader ? s.HeaderPen : s.LinePen, margin, s.Y,
            margin + contentWidth, s.Y);
    }

    private void DrawSummary(
        LayoutState s,
        Rechnung rechnung,
        PdfFont f,
        PdfFont fBold)
    {
        const float margin = Margin;
        const float contentWidth = ContentWidth;
        // Labels end at valueX = 466.303, and values take the remaining 72.284 points. Both are
        // right-aligned, so amounts line up at the right margin.
        const float labelWidth = 409.61008f;
        const float valueX = margin + labelWidth;
        const float valueWidth = contentWidth - labelWidth;

        s.Y += 6;
        void Row(string label, string value, bool bold)
        {
            PdfFont currentFont = bold ? fBold : f;
            DrawAligned(s.Graphics, label, currentFont, s.TextBrush, margin, s.Y,
                labelWidth, 16, PdfTextAlignment.Right);
            DrawAligned(s.Graphics, value, currentFont, s.TextBrush, valueX, s.Y,
                valueWidth, 16, PdfTextAlignment.Right);
            s.Y += 16;
        }

        if (_istKleinunternehmer)
        {
            Row("Gesamtbetrag:", Euro(rechnung.Brutto), true);
        }
        else
        {
            // The rate in the VAT label comes from the first position and is shown only when every
            // position shares it; for example, rates of 19 and 7 give a plain "Umsatzsteuer:".
            // With no positions, the rate is 0 and All is true, so the label shows 0 %.
            decimal steuersatz = rechnung.Positionen.FirstOrDefault()?.SteuersatzProzent ?? 0;
            bool einheitlicherSteuersatz = rechnung.Positionen.All(p => p.SteuersatzProzent == steuersatz);
            Row("Netto:", Euro(rechnung.Netto), false);
            Row(einheitlicherSteuersatz
                    ? "Umsatzsteuer (" + steuersatz.ToString("N0", De) + " %):"
                    : "Umsatzsteuer:",
                Euro(rechnung.Steuer), false);
            Row("Brutto:", Euro(rechnung.Brutto), true);
        }
        // The paid and open amounts are printed in both modes, and the open amount is bold.
        Row("Bereits bezahlt:", Euro(rechnung.BezahlterBetrag), false);
        Row("Offener Betrag:", Euro(rechnung.OffenerBetrag), true);
    }

    private static void DrawSkonto(
        LayoutState s,
        Rechnung rechnung,
        PdfFont f)
    {
        const float contentWidth = ContentWidth;

        // The cash-discount text appears only when the invoice is not payable immediately and both
        // days and percent are set. Otherwise s.Y is left unchanged.
        if (rechnung.SofortOhneAbzug || rechnung.SkontoProzent is null || rechnung.SkontoTage is null)
        {
            return;
        }

        s.Y += 8;
        // Days are formatted without decimals and the percent with two decimals, both using De.
        string skontoText = $"Bei Zahlung innerhalb von {rechnung.SkontoTage.Value.ToString("N0", De)} Tagen " +
                            $"gewähren wir {rechnung.SkontoProzent.Value.ToString("N2", De)} % Skonto.";
        DrawParagraph(s, skontoText, f, contentWidth);
    }

    private static void DrawFooter(
        LayoutState s,
        Rechnung rechnung,
        EigeneDaten eigene,
        PdfFont f,
        PdfBrush muted,
        PdfFont fBold,
        bool istKleinunternehmer)
    {
        const float margin = Margin;

        // Lines are drawn in the muted brush. The extra gap is added only when the line is
        // actually drawn.
        void Line(string text, PdfFont font, float extra = 0)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            s.Y += extra;
            s.Graphics.DrawString(text, font, muted, new PointF(margin, s.Y));
            s.Y += 13.2f;
        }

        s.Y += 30f;

        // For small businesses the exemption note comes first, and the bank request is pushed 8
        // points further down.
        if (istKleinunternehmer)
            Line("Kein Ausweis von Umsatzsteuer gemäß § 19 UStG (Kleinunternehmerregelung).",
                fBold);
        Line("Bitte überweisen Sie den offenen Betrag auf folgendes Konto:", f,
            istKleinunternehmer ? 8 : 0);
        // The label keeps the line non-blank, so the IBAN and BIC lines print even when no bank
        // details exist.
        Line("IBAN: " + eigene.Bankverbindung?.Iban, f);
        Line("BIC: " + eigene.Bankverbindung?.Bic, f);
        // An 8-point gap separates the payment method from the bank lines.
        Line("Zahlungsart: " + rechnung.ZahlungsartVorschlag, f, 8);
        if (!istKleinunternehmer && !string.IsNullOrWhiteSpace(eigene.Steuerhinweis))
            Line(eigene.Steuerhinweis!, f);

        if (!string.IsNullOrWhiteSpace(rechnung.Notiz))
        {
            // The note paragraph starts 3.2 points higher than the next footer line would.
            s.Y -= 3.1999998f;
            DrawParagraph(s, rechnung.Notiz, f, ContentWidth);
        }
    }
}
