/*
 * Lists customers from the customer service, filtered by the search box text, and wraps each one
 * in a read-only row for display. The same reload runs on Loaded, on Enter in the search box, on
 * the search button, after an editor dialog that returns true, and after a successful
 * active/inactive toggle. New and edit both open CustomerEditForm in the shared entity form
 * window; toggling goes straight to the service. All feedback goes to one message text whose brush
 * comes from the "Success" or "Danger" resource.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.App.Views.Forms;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;

namespace PdvHibrido.App.Views;

/// <summary>Cadastro de clientes (novo / editar / ativar-inativar).</summary>
public partial class CustomersView : UserControl
{
    private readonly ICustomerService _service;
    /// <summary>
    /// Set only around the toggle call, so a second toggle click is refused while the first is
    /// still pending; the other actions do not check it.
    /// </summary>
    private bool _busy;

    public CustomersView(ICustomerService service)
    {
        _service = service;
        InitializeComponent();
        // The first query waits for Loaded. WPF raises Loaded again when the control is
        // re-attached to the visual tree, and each time the list is queried again.
        Loaded += async (_, _) => await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        var items = await _service.ListAsync(SearchBox.Text);
        // ToList materializes the rows once, so the list binds to a fixed collection rather than
        // re-running the projection.
        ItemsList.ItemsSource = items.Select(x => new CustomerRow(x)).ToList();
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marks Enter as handled so it goes no further. The reload task is discarded because
            // this handler is synchronous, and the list updates when the query completes.
            e.Handled = true;
            _ = ReloadAsync();
        }
    }

    private async void SearchButton_Click(object sender, RoutedEventArgs e) => await ReloadAsync();

    private async void NewButton_Click(object sender, RoutedEventArgs e)
    {
        // Null edit data makes the editor create a new customer instead of editing one.
        var editor = new CustomerEditForm(_service, null);
        // ShowFor returns a nullable bool. Only an explicit true reloads and reports success;
        // false or null leaves the list as it was.
        if (EntityFormWindow.ShowFor(this, "Novo cliente", editor, width: 640, height: 720) == true)
        {
            await ReloadAsync();
            ShowMessage("Cliente salvo.", success: true);
        }
    }

    private async void EditButton_Click(object sender, RoutedEventArgs e) => await OpenEditAsync();

    private async void ItemsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => await OpenEditAsync();

    /// <summary>
    /// Shared by the Edit button and a double-click on the list, so both paths validate the
    /// selection the same way.
    /// </summary>
    private async Task OpenEditAsync()
    {
        if (ItemsList.SelectedItem is not CustomerRow row)
        {
            ShowMessage("Selecione um cliente para editar.", success: false);
            return;
        }

        var editor = new CustomerEditForm(_service, row.ToEditData());
        if (EntityFormWindow.ShowFor(this, "Editar cliente", editor, width: 640, height: 720) == true)
        {
            await ReloadAsync();
            ShowMessage("Cliente salvo.", success: true);
        }
    }

    private async void ToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // Returns early while a toggle is in flight or when no row is selected.
        if (_busy || ItemsList.SelectedItem is not CustomerRow row) { ShowMessage("Selecione um cliente.", false); return; }
        _busy = true;
        try
        {
            var result = await _service.ToggleActiveAsync(row.Id);
            ShowMessage(result.Message, result.Success);
            // On failure the service message is shown in the danger colour and the list is left
            // unchanged.
            if (result.Success) await ReloadAsync();
        }
        finally { _busy = false; }
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        // FindResource throws when neither key resolves, so both brushes must be defined in the
        // resources in scope.
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The primary constructor captures the Customer, and each property reads from it when
    /// accessed. LimitLabel follows the current culture; for example, 1500 in pt-BR shows as "R$
    /// 1.500,00".
    /// </summary>
    private sealed class CustomerRow(Customer c)
    {
        public int Id => c.Id;
        public int Codigo => c.Codigo;
        public string Nome => c.Nome;
        public string? CpfCnpj => c.CpfCnpj;
        public string? Telefone => c.Telefone;
        public string? Cidade => c.Cidade;
        public string LimitLabel => c.LimiteCredito.ToString("C", CultureInfo.CurrentCulture);
        public string StatusLabel => c.Ativo ? "Ativo" : "Inativo";

        /// <summary>
        /// The arguments are positional, so their order must match the CustomerEditData constructor
        /// exactly.
        /// </summary>
        public CustomerEditForm.CustomerEditData ToEditData() =>
            new(c.Id, c.Codigo, c.Nome, c.CpfCnpj, c.Telefone, c.Email, c.Endereco, c.Cidade, c.Estado, c.Cep,
                c.LimiteCredito, c.PaymentTermDays, c.IsFinalConsumer, c.IsTaxpayer, c.Observacoes, c.IsConsumidorFinal);
    }
}
