/*
 * Lists product categories filtered by the search box, opens a modal editor to create or edit one,
 * and toggles a category's active flag. Each change that reports success reloads the list through
 * ReloadAsync, which passes the search text to the service and wraps each category in a display
 * row. A busy flag blocks a second toggle while one is still running.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.App.Views.Forms;
using PdvHibrido.Core.Catalog;

namespace PdvHibrido.App.Views;

/// <summary>Cadastro de categorias de produto (nova / editar / ativar-inativar).</summary>
public partial class CategoriesView : UserControl
{
    private readonly ICategoryService _service;
    /// <summary>
    /// True while a toggle request is in flight.
    /// </summary>
    private bool _busy;

    public CategoriesView(ICategoryService service)
    {
        _service = service;
        InitializeComponent();
        Loaded += async (_, _) => await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // The search box text is passed as typed; any filtering happens in the service.
        var items = await _service.ListAsync(SearchBox.Text);
        ItemsList.ItemsSource = items.Select(x => new CategoryRow(x)).ToList();
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marked handled so Enter goes no further; the reload task is discarded rather than
            // awaited.
            e.Handled = true;
            _ = ReloadAsync();
        }
    }

    private async void SearchButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    private async void NewButton_Click(object sender, RoutedEventArgs e)
    {
        // A new category starts with no id, an empty name and the active flag set.
        var editor = new CategoryEditForm(_service, null, string.Empty, true);
        if (EntityFormWindow.ShowFor(this, "Nova categoria", editor, width: 480, height: 320) == true)
        {
            await ReloadAsync();
            ShowMessage("Categoria salva.", success: true);
        }
    }

    private async void EditButton_Click(object sender, RoutedEventArgs e) => await OpenEditAsync();

    private async void ItemsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => await OpenEditAsync();

    private async Task OpenEditAsync()
    {
        if (ItemsList.SelectedItem is not CategoryRow row)
        {
            ShowMessage("Selecione uma categoria para editar.", success: false);
            return;
        }

        // The editor starts from the values in the row as listed, not from a fresh read.
        var editor = new CategoryEditForm(_service, row.Id, row.Name, row.Active);
        if (EntityFormWindow.ShowFor(this, "Editar categoria", editor, width: 480, height: 320) == true)
        {
            await ReloadAsync();
            ShowMessage("Categoria salva.", success: true);
        }
    }

    private async void ToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // A click while a toggle is running shows the same message as a click with nothing
        // selected.
        if (_busy || ItemsList.SelectedItem is not CategoryRow row) { ShowMessage("Selecione uma categoria.", false); return; }
        _busy = true;
        try
        {
            var result = await _service.ToggleActiveAsync(row.Id);
            ShowMessage(result.Message, result.Success);
            // Only a successful toggle reloads; on failure the list stays as it was and the
            // message gives the reason.
            if (result.Success) await ReloadAsync();
        }
        finally { _busy = false; }
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Copies the category's values when built; StatusLabel is the text shown for the Active flag.
    /// </summary>
    private sealed class CategoryRow(Core.Entities.Category c)
    {
        public int Id { get; } = c.Id;
        public string Name { get; } = c.Name;
        public bool Active { get; } = c.Active;
        public string StatusLabel { get; } = c.Active ? "Ativa" : "Inativa";
    }
}
