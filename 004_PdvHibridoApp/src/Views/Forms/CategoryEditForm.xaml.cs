/*
 * Creates or edits a category from a name and an active flag. A null id means create, and any id
 * means update of that category. Save asks the service, always shows its message, and closes the
 * parent form only on success.
 */
using System.Windows;
using System.Windows.Controls;
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.Catalog;

namespace PdvHibrido.App.Views.Forms;

/// <summary>
/// Formulário de criar/editar uma categoria (<c>Forms/CategoryEditForm.xaml</c>): nome e ativa.
/// A gravação passa por <see cref="ICategoryService"/> e
/// <see cref="FormDialogExtensions.CloseParentFormAsSaved"/> avisa a janela pai.
/// </summary>
public partial class CategoryEditForm : UserControl
{
    private readonly ICategoryService _service;
    private int? _editingId;
    private bool _busy;

    public CategoryEditForm(ICategoryService service, int? editingId, string name, bool active)
    {
        _service = service;
        _editingId = editingId;
        InitializeComponent();
        NameBox.Text = name ?? string.Empty;
        ActiveBox.IsChecked = active;
        Loaded += (_, _) => NameBox.Focus();
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Stops repeated clicks from sending the same save twice while one is still running.
        if (_busy)
        {
            return;
        }
        _busy = true;
        SaveButton.IsEnabled = false;
        try
        {
            // The checkbox can be null; only a checked box counts as active.
            var input = new CategoryInput { Name = NameBox.Text, Active = ActiveBox.IsChecked == true };
            var result = _editingId is { } id
                ? await _service.UpdateAsync(id, input)
                : await _service.CreateAsync(input);
            ShowMessage(result.Message, result.Success);
            if (result.Success)
            {
                this.CloseParentFormAsSaved();
            }
        }
        finally
        {
            // Runs on failure too, so the button is enabled again. If the save throws, no message
            // is shown.
            _busy = false;
            SaveButton.IsEnabled = true;
        }
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (System.Windows.Media.Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }
}
