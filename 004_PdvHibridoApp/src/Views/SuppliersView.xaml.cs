/*
 * WPF user control that lists suppliers, filters them by the search box text, opens a modal form
 * to create or edit one, and toggles a supplier's active state. Each reload asks the supplier
 * service for matching suppliers and rebuilds the list from immutable row snapshots. New and edit
 * share the same form and window and reload only when the dialog reports a save. A shared message
 * line reports outcomes, coloured by a success or danger brush.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using PdvHibrido.App.Dialogs;
using PdvHibrido.App.Views.Forms;
using PdvHibrido.Core.Catalog;

namespace PdvHibrido.App.Views;

public partial class SuppliersView : UserControl
{
    private readonly ISupplierService _service;
    private bool _busy;

    public SuppliersView(ISupplierService service)
    {
        _service = service;
        InitializeComponent();
        // Loaded can fire each time the control re-enters the visual tree, so the list refreshes
        // on every show, not only once.
        Loaded += async (_, _) => await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // Rows are rebuilt and the ItemsSource replaced on every call, so any current selection is
        // dropped after a reload.
        var items = await _service.ListAsync(SearchBox.Text);
        ItemsList.ItemsSource = items
            .Select(x => new SupplierRow(x))
            .ToList();
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marking Enter handled stops it from reaching other handlers; the reload is started
            // without being awaited because KeyDown is synchronous.
            e.Handled = true;
            _ = ReloadAsync();
        }
    }

    private async void SearchButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    private async void NewButton_Click(object sender, RoutedEventArgs e)
    {
        var editor = new SupplierEditForm(_service, null);
        // ShowFor yields a nullable bool; comparing with true treats both false and null as a
        // cancel, so no reload or message follows.
        if (EntityFormWindow.ShowFor(this, "Novo fornecedor", editor, width: 640, height: 720) == true)
        {
            await ReloadAsync();
            ShowMessage("Fornecedor salvo.", success: true);
        }
    }

    private async void EditButton_Click(object sender, RoutedEventArgs e) => await OpenEditAsync();

    private async void ItemsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => await OpenEditAsync();

    private async Task OpenEditAsync()
    {
        if (ItemsList.SelectedItem is not SupplierRow row)
        {
            ShowMessage("Selecione um fornecedor para editar.", success: false);
            return;
        }

        // A row snapshot seeds the form for editing, while the null passed by NewButton_Click
        // selects the create path.
        var editor = new SupplierEditForm(_service, row.ToEditData());
        if (EntityFormWindow.ShowFor(this, "Editar fornecedor", editor, width: 640, height: 720) == true)
        {
            await ReloadAsync();
            ShowMessage("Fornecedor salvo.", success: true);
        }
    }

    private async void ToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // _busy blocks a second toggle while one is awaiting; the finally block clears it even if
        // the service call throws.
        if (_busy || ItemsList.SelectedItem is not SupplierRow row) { ShowMessage("Selecione um fornecedor.", false); return; }
        _busy = true;
        try
        {
            var result = await _service.ToggleActiveAsync(row.Id);
            ShowMessage(result.Message, result.Success);
            // The list reloads only on success so StatusLabel reflects the new state.
            if (result.Success) await ReloadAsync();
        }
        finally { _busy = false; }
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        // FindResource searches up the element tree and application resources, and throws if the
        // key is not found.
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Read-only binding snapshot of a Supplier; StatusLabel is derived, e.g. Ativo false gives
    /// "Inativo".
    /// </summary>
    private sealed class SupplierRow
    {
        public SupplierRow(Core.Entities.Supplier s)
        {
            Id = s.Id;
            RazaoSocial = s.RazaoSocial;
            NomeFantasia = s.NomeFantasia;
            DisplayName = s.DisplayName;
            CpfCnpj = s.CpfCnpj;
            Telefone = s.Telefone;
            Email = s.Email;
            Endereco = s.Endereco;
            Cidade = s.Cidade;
            Estado = s.Estado;
            Cep = s.Cep;
            Observacoes = s.Observacoes;
            Ativo = s.Ativo;
            StatusLabel = s.Ativo ? "Ativo" : "Inativo";
        }

        public int Id { get; }
        public string RazaoSocial { get; }
        public string? NomeFantasia { get; }
        public string DisplayName { get; }
        public string? CpfCnpj { get; }
        public string? Telefone { get; }
        public string? Email { get; }
        public string? Endereco { get; }
        public string? Cidade { get; }
        public string? Estado { get; }
        public string? Cep { get; }
        public string? Observacoes { get; }
        public bool Ativo { get; }
        public string StatusLabel { get; }

        /// <summary>
        /// The edit data omits Ativo, so the form is never given the active flag.
        /// </summary>
        public SupplierEditForm.SupplierEditData ToEditData() =>
            new(Id, RazaoSocial, NomeFantasia, CpfCnpj, Telefone, Email, Endereco, Cidade, Estado, Cep, Observacoes);
    }
}
