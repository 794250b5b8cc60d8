/*
 * Builds a dunning-letter PDF from a MahnungPdfPayload. It draws the header, customer, a reminder
 * paragraph, a table of claim amounts and a payment footer, in that order, onto one LayoutState
 * from Begin. As in the invoice layout, each step starts at the shared s.Y cursor and advances it.
 * When the payload carries no sender data, an empty EigeneDaten is used instead.
 */
using PersonalRechnung.Core.Models;
using PersonalRechnungAvalonia.Models;
using Syncfusion.Drawing;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Interactive;
using static PersonalRechnung.Syncfusion.PdfLayout.PdfLayoutContext;

namespace PersonalRechnung.Syncfusion.PdfLayout;

/// <summary>
/// Rendert Mahnungen als PDF über Syncfusion.
/// </summary>
public sealed class MahnungLayout
{
    private const float Margin = 56.692917f;
    private const float ContentWidth = 481.8942f;
    private readonly string? _marke;

    public MahnungLayout(string? marke = null)
    {
        _marke = marke;
    }

    public byte[] Render(MahnungPdfPayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // A missing sender record becomes a default EigeneDaten, so later steps can read its
        // members without checking the record itself for null.
        EigeneDaten eigene = payload.EigeneDaten ?? new EigeneDaten();

        using var s = Begin($"Mahnung {payload.Rechnungsnummer}", eigene.Name, _marke);

        DrawHeader(s, payload, eigene);
        DrawCustomer(s, payload);
        s.Y += 6;
        // A blank Mahntext is replaced by a fixed request for prompt payment.
        DrawParagraph(s,
            string.IsNullOrWhiteSpace(payload.Mahntext)
                ? "Wir bitten um zeitnahe Begleichung der offenen Forderung."
                : payload.Mahntext,
            s.Body, ContentWidth);
        DrawForderungen(s, payload);
        DrawFooter(s, payload, eigene);

        return s.Save();
    }

    private static void DrawHeader(
        LayoutState s,
        MahnungPdfPayload p,
        EigeneDaten e)
    {
        const float margin = Margin;
        const float rightX = 355.46735f;
        const float rightWidth = 183.11978f;

        // Address access is null-conditional, so a missing address yields empty or single-space
        // strings that Trim clears. Those lines still take 13.2 points each, because the loop
        // below skips only the drawing, not the advance.
        Adresse addr = e.Adresse;
        var left = new List<(string Text, PdfFont Font)>
        {
            (e.Name, s.BodyBold),
            ((addr?.Strasse + " " + addr?.Hausnummer).Trim(), s.Body),
            ((addr?.Plz + " " + addr?.Ort).Trim(), s.Body),
            (addr?.Land ?? string.Empty, s.Body),
            (string.Empty, s.Body),
            ("Telefon: " + e.Telefon, s.Body),
            ("E-Mail: " + e.Email, s.Body)
        };

        float leftY = s.Y;
        foreach ((string Text, PdfFont Font) in left)
        {
            if (Text.Length > 0)
                s.Graphics.DrawString(Text, Font, s.TextBrush, new PointF(margin, leftY));
            leftY += 13.2f;
        }

        // The title is the label for the Mahnstufe. The right column ends 28 + 4 × 13.2 = 80.8
        // points below the start, and s.Y continues 20 points below the taller of the two columns.
        float ry = s.Y;
        void RightLine(string text, PdfFont font)
        {
            DrawAligned(s.Graphics, text, font, s.TextBrush, rightX, ry, rightWidth, 14, PdfTextAlignment.Right);
            ry += 13.2f;
        }

        DrawAligned(s.Graphics, Mahnstufen.Bezeichnung(p.Mahnstufe), s.Title, s.TextBrush,
            rightX, ry, rightWidth, 26, PdfTextAlignment.Right);
        ry += 28;
        RightLine("Rechnung: " + p.Rechnungsnummer, s.BodyBold);
        RightLine("Mahnungsdatum: " + DatumIso(p.Mahnungsdatum), s.Body);
        RightLine("Rechnungsdatum: " + DatumIso(p.Rechnungsdatum), s.Body);
        RightLine("Fällig seit: " + DatumIso(p.Faelligkeitsdatum), s.Body);

        s.Y = Math.Max(leftY, ry) + 20;
    }

    private static void DrawCustomer(
        LayoutState s,
        MahnungPdfPayload p)
    {
        const float margin = Margin;

        // Blank customer lines are skipped without using any height.
        void Line(string text, PdfFont font)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            s.Graphics.DrawString(text, font, s.TextBrush, new PointF(margin, s.Y));
            s.Y += 13.2f;
        }

        Line(p.KundeName, s.BodyBold);
        Line(p.KundeAdresseZeile1, s.Body);
        Line(p.KundeAdresseZeile2, s.Body);
        Line(p.KundeAdresseZeile3, s.Body);
        s.Y += 6.8f;
    }

    private void DrawForderungen(LayoutState s, MahnungPdfPayload p)
    {
        // The widths 361.8942 + 120 equal ContentWidth exactly, so amounts end on the right
        // margin.
        Column[] columns =
        {
            new("Position", 361.8942f, PdfTextAlignment.Left),
            new("Betrag", 120, PdfTextAlignment.Right)
        };

        // Each claim row is 20 points high, with the amount formatted by Euro.
        void Zeile(string bezeichnung, decimal betrag, bool fett)
        {
            DrawRow(s, columns, 20,
                fett ? s.BodyBold : s.Body,
                null, s.TextBrush,
                new[] { bezeichnung, Euro(betrag) });
        }

        s.Y += 8;
        DrawRow(s, columns, 22, s.BodyBold, s.HeaderBrush, s.TextBrush, null, isHeader: true);

        // The four amounts are printed as given; Gesamtforderung comes from the payload and is not
        // summed here. Only the total row is bold.
        Zeile("Offener Rechnungsbetrag", p.OffenerBetrag, false);
        Zeile("Mahngebühr (" + Mahnstufen.Bezeichnung(p.Mahnstufe) + ")", p.Mahngebuehr, false);
        Zeile("Verzugszinsen (" + Nummer(p.VerzugszinsProzent) + " %)", p.VerzugszinsBetrag, false);
        Zeile("Gesamtforderung", p.Gesamtforderung, true);
    }

    private static void DrawFooter(LayoutState s, MahnungPdfPayload p, EigeneDaten e)
    {
        const float margin = Margin;

        // Footer lines use the tighter 11.5-point spacing. The labelled IBAN and BIC lines never
        // count as blank, so they print even without bank data.
        void Line(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            s.Graphics.DrawString(text, s.Footer, s.MutedBrush, new PointF(margin, s.Y));
            s.Y += 11.5f;
        }

        s.Y += 30f;
        Line("Versandart: " + p.Versandart);
        Line("Bitte überweisen Sie den Betrag auf folgendes Konto:");
        Line("IBAN: " + e.Bankverbindung?.Iban);
        Line("BIC: " + e.Bankverbindung?.Bic);
    }
}
