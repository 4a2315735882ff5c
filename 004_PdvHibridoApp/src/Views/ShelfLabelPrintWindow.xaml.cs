/*
 * Prints a batch of shelf labels, where each product appears once in a list with an editable
 * quantity. The quantities are expanded into one copy per label, which feeds both the sheet count,
 * the first-page preview and the printer. Settings are normalized once in the constructor and
 * reused for every preview and print. The preview is rebuilt when a quantity field loses focus.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdvHibrido.Core.Printing;
using PdvHibrido.App.Printing;

namespace PdvHibrido.App.Views;

public partial class ShelfLabelPrintWindow : Window
{
    /// <summary>
    /// Used for price labels, e.g. 5.5 is shown as "R$ 5,50".
    /// </summary>
    private static readonly CultureInfo Pt = CultureInfo.GetCultureInfo("pt-BR");
    private readonly ObservableCollection<Line> _lines = new();
    private readonly ShelfLabelSettings _settings;

    public ShelfLabelPrintWindow(IReadOnlyList<ShelfLabelContent> labels, ShelfLabelSettings settings)
    {
        _settings = settings.Normalized();
        InitializeComponent();
        foreach (var label in labels)
        {
            _lines.Add(new Line(label));
        }

        LinesList.ItemsSource = _lines;
        var total = _lines.Count;
        // One product shows its name; any other count shows the total.
        SummaryText.Text = total == 1 ? _lines[0].Name : $"{total} produtos na mesma impressão";
        RefreshPreview();
    }

    private void Qty_LostFocus(object sender, RoutedEventArgs e) => RefreshPreview();

    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        if (!TryExpand(out var copies, out var failure))
        {
            Show(failure, false);
            return;
        }

        var result = await ShelfLabelPrinter.PrintAsync(copies, _settings, "Etiqueta de gondola");
        Show(result.Message, result.Success);
    }

    private void RefreshPreview()
    {
        if (!TryExpand(out var copies, out _))
        {
            CountText.Text = "Ajuste as quantidades para ver a folha.";
            PreviewImage.Source = null;
            return;
        }

        var plan = ShelfLabelRenderer.Plan(_settings);
        // Ceiling division, e.g. 25 copies at 12 per page gives (25 + 11) / 12 = 3 sheets.
        int pages = (copies.Count + plan.PerPage - 1) / plan.PerPage;
        CountText.Text = pages == 1
            ? $"{copies.Count} etiquetas em 1 folha."
            : $"{copies.Count} etiquetas em {pages} folhas.";

        var drawings = ShelfLabelRenderer.Pages(copies, _settings);
        PreviewImage.Source = drawings.Count == 0 ? null : new DrawingImage(drawings[0]);
    }

    private bool TryExpand(out List<ShelfLabelContent> copies, out string error)
    {
        copies = [];
        error = "";
        foreach (var line in _lines)
        {
            // One line below 1 rejects the whole batch rather than skipping that product.
            if (line.Quantity < 1)
            {
                error = "A quantidade de cada produto começa em 1.";
                return false;
            }

            // Each copy is the same content instance, repeated `Quantity` times in list order.
            copies.AddRange(Enumerable.Repeat(line.Content, line.Quantity));
        }

        if (copies.Count == 0)
        {
            error = "Nenhum produto para imprimir.";
            return false;
        }

        // The cap applies to the expanded total, e.g. 3 products at 70 each (210) are refused.
        if (copies.Count > 200)
        {
            error = $"No maximo {200} etiquetas por vez.";
            return false;
        }

        return true;
    }

    private void Show(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    private sealed class Line
    {
        public Line(ShelfLabelContent content)
        {
            Content = content;
            Name = string.IsNullOrWhiteSpace(content.Name) ? "Produto" : content.Name.Trim();
            PriceLabel = content.Price.ToString("C", Pt);
        }

        public ShelfLabelContent Content { get; }

        public string Name { get; }

        public string PriceLabel { get; }

        /// <summary>
        /// Starts at 1 so a freshly listed product passes `TryExpand`; the public setter is how an
        /// edited quantity reaches it.
        /// </summary>
        public int Quantity { get; set; } = 1;
    }
}
