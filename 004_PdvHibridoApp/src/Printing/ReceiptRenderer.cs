using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using PdvHibrido.Core.Printing;
using QRCoder;

namespace PdvHibrido.App.Printing;

/// <summary>
/// Desenha o cupom em um <see cref="DrawingGroup"/> — uma página de tamanho fixo,
/// pronta para virar a tela da pré-visualização e o papel da impressora térmica.
/// </summary>
/// <remarks>
/// A página tem a largura exata da bobina configurada. A família de letra é
/// monoespaçada e o tamanho da fonte é calculado para que a área útil comporte
/// exatamente o número de colunas do layout (<see cref="ReceiptSettings.Columns"/>).
/// </remarks>
public static class ReceiptRenderer
{
    /// <summary>Unidade física de todo o desenho: quantos dips cabem em um milímetro.</summary>
    /// <remarks>
    /// O WPF mede em 1/96 de polegada: 96 / 25,4 = 3,7795275590551185 dips por milímetro.
    /// </remarks>
    public const double DipPerMm = 3.7795275590551185;

    /// <summary>Respiro acima da primeira linha e abaixo da última.</summary>
    private const double TopMarginMm = 2.0;

    /// <summary>Entrelinha relativa ao tamanho da fonte.</summary>
    private const double LineSpacing = 1.18;

    /// <summary>Lado máximo do QR Code na página; em bobinas estreitas ele fica limitado a 75% da área útil.</summary>
    private const double QrMaxMm = 35.0;

    /// <summary>
    /// Desenha o cupom. O tamanho da página segue a bobina escolhida.
    /// </summary>
    public static (DrawingGroup Drawing, Size PageSize) Render(IReadOnlyList<ReceiptLine> lines, ReceiptSettings settings)
    {
        var s = settings.Normalized();
        var pageWidth  = s.PaperWidthMm * DipPerMm;
        var margin     = s.MarginMm * DipPerMm;
        // Área útil do texto: a bobina menos as margens laterais.
        var textArea   = Math.Max(10, pageWidth - 2 * margin);

        // A área útil é repartida entre as colunas do layout: o tamanho da fonte
        // é o que faz cada caractere ocupar exatamente uma coluna.
        var charWidth  = textArea / (s.Columns * Advance.Value);
        // Line height is derived from the font size (charWidth is also the em size), keeping
        // spacing proportional when the column count changes.
        var lineHeight = charWidth * LineSpacing;
        // Example: on 58 mm paper with 2 mm margins, about 204 dips × 0.75 ≈ 153 dips is above 35
        // mm ≈ 132 dips, so the 35 mm cap applies.
        var qrSize     = Math.Min(textArea * 0.75, QrMaxMm * DipPerMm);

        double LineHeight(ReceiptLine line)
        {
            if (line.QrCode is not null) return qrSize;
            return line.Large ? lineHeight * 2 : lineHeight;
        }

        var topMargin     = TopMarginMm * DipPerMm;
        // The height comes from the same LineHeight used in the drawing loop, so the page ends
        // exactly at the last line plus the bottom margin.
        var estimatedHeight = topMargin + lines.Sum(line => LineHeight(line)) + topMargin;

        var drawing = new DrawingGroup();
        using (var dc = drawing.Open())
        {
            // The white background fills the whole page so the preview shows the real paper
            // extent, not a transparent area.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, pageWidth, estimatedHeight));

            var y = topMargin;
            foreach (var line in lines)
            {
                if (line.QrCode is not null)
                {
                    DrawQrCode(dc, line.QrCode, margin + (textArea - qrSize) / 2, y, qrSize);
                    y += qrSize;
                    continue;
                }

                var fontSize = line.Large ? charWidth * 2 : charWidth;
                // An empty line draws nothing but still moves down by one line height, acting as a
                // blank line.
                if (line.Text.Length > 0)
                {
                    var formatted = new FormattedText(line.Text, CultureInfo.GetCultureInfo("pt-BR"), FlowDirection.LeftToRight,
                                                       line.Bold ? Bold : Regular, fontSize, Brushes.Black, 1.0);
                    var x = line.Align switch
                    {
                        ReceiptAlign.Center => margin + Math.Max(0, (textArea - line.Text.Length * fontSize * Advance.Value) / 2),
                        ReceiptAlign.Right  => margin + Math.Max(0, textArea - line.Text.Length * fontSize * Advance.Value),
                        _                   => margin,
                    };
                    dc.DrawText(formatted, new Point(x, y));
                }
                y += LineHeight(line);
            }
        }
        // Freezing makes the drawing immutable and usable from another thread, such as the print
        // thread or the UI thread after rendering.
        drawing.Freeze();
        return (drawing, new Size(pageWidth, estimatedHeight));
    }

    /// <summary>
    /// Desenha o QR Code como quadrados vetoriais — nítido em qualquer zoom e sem
    /// depender de encoder de imagem.
    /// </summary>
    private static void DrawQrCode(DrawingContext dc, string content, double x, double y, double size)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);
        var modules = data.ModuleMatrix;
        // Cells are fractional dips; the module matrix from QRCoder includes its quiet zone, so
        // the code fills the whole size square.
        var cell = size / modules.Count;

        var geometry = new StreamGeometry();
        using (var gc = geometry.Open())
        {
            for (var row = 0; row < modules.Count; row++)
            {
                var bits = modules[row];
                for (var col = 0; col < bits.Count; col++)
                {
                    if (!bits[col]) continue;
                    var cx = x + col * cell;
                    var cy = y + row * cell;
                    // Each dark module is a closed, filled figure in one geometry, drawn with a
                    // single DrawGeometry call.
                    gc.BeginFigure(new Point(cx, cy), true, true);
                    gc.LineTo(new Point(cx + cell, cy), false, false);
                    gc.LineTo(new Point(cx + cell, cy + cell), false, false);
                    gc.LineTo(new Point(cx, cy + cell), false, false);
                }
            }
        }
        geometry.Freeze();
        dc.DrawGeometry(Brushes.Black, null, geometry);
    }

    /// <summary>
    /// Largura de um caractere em relação ao seu tamanho, medida na própria fonte —
    /// é ela que diz em que tamanho a coluna do texto cabe dentro da área útil.
    /// </summary>
    private static double MeasureAdvance()
    {
        // The '0' advance in Consolas stands for every character, since the font is monospaced; if
        // no glyph typeface resolves, 0.6 em is used as the estimate.
        if (Regular.TryGetGlyphTypeface(out var glyphs)
            && glyphs.CharacterToGlyphMap.TryGetValue('0', out var glyph))
            return glyphs.AdvanceWidths[glyph];
        return 0.6;
    }

    private static readonly FontFamily Mono = new("Consolas, Courier New");
    private static readonly Typeface Regular = new(Mono, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface Bold    = new(Mono, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    /// <summary>
    /// Lazy runs the measurement once, on first render, after the static typefaces are built.
    /// </summary>
    private static readonly Lazy<double> Advance = new(MeasureAdvance);
}
