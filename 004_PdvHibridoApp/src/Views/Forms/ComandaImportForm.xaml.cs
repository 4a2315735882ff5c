/*
 * Lets the user choose one open comanda, preview it and import it as sale data. On load, the list
 * is filled with the open comandas. A preview is shown when a number is searched or a list entry
 * is picked. The import works out which comanda to use, turns its active items into cart lines,
 * and stores the id, lines, discount and customer in the public properties. It then closes the
 * parent form as saved so the caller can read them.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.Comandas;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Operations;

namespace PdvHibrido.App.Views.Forms;

public partial class ComandaImportForm : UserControl
{
    private readonly IComandaService _comandas;
    /// <summary>
    /// These four properties are set only by Import_Click, just before the form closes as saved;
    /// otherwise the id stays null and the lines stay empty.
    /// </summary>
    public int? ImportedComandaId { get; private set; }
    public IReadOnlyList<CartLine> ImportedLines { get; private set; } = Array.Empty<CartLine>();
    public decimal ImportedDiscount { get; private set; }
    public int? ImportedCustomerId { get; private set; }

    public ComandaImportForm(IComandaService comandas)
    {
        _comandas = comandas;
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            var open = await _comandas.ListOpenAsync();
            // Each list label reads "number — label (total)", with "sem nome" shown when the label
            // is blank.
            OpenBox.ItemsSource = open.Select(c => new Option(
                c.Id,
                $"{c.DisplayNumber} — {(string.IsNullOrWhiteSpace(c.Label) ? "sem nome" : c.Label)} ({c.Total.ToString("C", CultureInfo.CurrentCulture)})")).ToList();
            if (OpenBox.Items.Count > 0) OpenBox.SelectedIndex = 0;
            NumberBox.Focus();
        };
        // A comanda picked in the list clears the typed number, so the import takes the one
        // the preview shows.
        OpenBox.SelectionChanged += async (_, _) =>
        {
            // Only a change made through the dropdown or keyboard clears the number, so setting
            // SelectedValue after a number lookup keeps the typed text.
            if (OpenBox.IsDropDownOpen || OpenBox.IsKeyboardFocusWithin) NumberBox.Clear();
            await PreviewSelectedAsync();
        };
    }

    private async void Search_Click(object sender, RoutedEventArgs e) => await PreviewByNumberAsync();
    private async void NumberBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        // Marking Enter handled keeps it from travelling on to other key handlers.
        e.Handled = true;
        await PreviewByNumberAsync();
    }

    private async Task PreviewByNumberAsync()
    {
        var comanda = await _comandas.FindOpenByNumberAsync(NumberBox.Text);
        if (comanda is null)
        {
            Show("Comanda nao encontrada ou nao esta aberta.", false);
            PreviewText.Text = string.Empty;
            return;
        }
        OpenBox.SelectedValue = comanda.Id;
        await ShowPreviewAsync(comanda.Id);
    }

    private async Task PreviewSelectedAsync()
    {
        if (OpenBox.SelectedValue is int id) await ShowPreviewAsync(id);
    }

    private async Task ShowPreviewAsync(int id)
    {
        var comanda = await _comandas.GetAsync(id);
        // An id that no longer resolves leaves the previous preview text in place.
        if (comanda is null) return;
        // Voided items are not counted: with three items and one voided, the preview says "2
        // item(ns)".
        var qty = comanda.Items.Count(x => !x.VoidedAt.HasValue);
        PreviewText.Text = $"Comanda {comanda.DisplayNumber}: {qty} item(ns), total {comanda.Total.ToString("C", CultureInfo.CurrentCulture)}"
            + (comanda.Customer is null ? string.Empty : " — " + comanda.Customer.Nome);
        Show(PreviewText.Text, true);
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        // A typed number wins over the list selection. The selection is used only when no number
        // is typed.
        int? id = null;
        if (!string.IsNullOrWhiteSpace(NumberBox.Text))
            id = (await _comandas.FindOpenByNumberAsync(NumberBox.Text))?.Id;
        else if (OpenBox.SelectedValue is int selected)
            id = selected;
        if (id is not int comandaId)
        {
            Show("Selecione uma comanda.", false);
            return;
        }

        var cart = await _comandas.BuildCartAsync(comandaId);
        // Nothing is stored and the form stays open.
        if (cart.Count == 0)
        {
            Show("Comanda sem itens ativos.", false);
            return;
        }
        var comanda = await _comandas.GetAsync(comandaId);
        ImportedComandaId = comandaId;
        ImportedLines = cart;
        // If the comanda is gone by now, the discount falls back to 0 and the customer to null.
        ImportedDiscount = comanda?.DiscountAmount ?? 0m;
        ImportedCustomerId = comanda?.CustomerId;
        this.CloseParentFormAsSaved();
    }

    private void Show(string message, bool ok)
    {
        MessageText.Text = message;
        // FindResource throws if the "Success" or "Danger" brush resource is not found.
        MessageText.Foreground = (Brush)FindResource(ok ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    private sealed record Option(int Id, string Label);
}
