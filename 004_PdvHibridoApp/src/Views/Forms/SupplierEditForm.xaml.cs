/*
 * Creates a supplier or edits an existing one. A null SupplierEditData means a new supplier;
 * otherwise its Id is kept in _editingId and its fields prefill the boxes. Saving copies every box
 * into a SupplierInput. When editing, it first reads the stored supplier to carry over Numero and
 * Bairro, then calls UpdateAsync; otherwise it calls CreateAsync. A successful result calls
 * CloseParentFormAsSaved.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.Catalog;

namespace PdvHibrido.App.Views.Forms;

/// <summary>Cadastro de fornecedor: criar (dados nulos) ou editar.</summary>
public partial class SupplierEditForm : UserControl
{
    private readonly ISupplierService _service;
    /// <summary>
    /// Fixed at construction; decides whether a save updates or creates.
    /// </summary>
    private readonly int? _editingId;
    /// <summary>
    /// Guards against a second save while one is awaited.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Holds the editable fields shown on the form. Numero and Bairro are not part of it, which is
    /// why an update reads them back from the service.
    /// </summary>
    public sealed record SupplierEditData(int Id, string RazaoSocial, string? NomeFantasia, string? CpfCnpj, string? Telefone,
        string? Email, string? Endereco, string? Cidade, string? Estado, string? Cep, string? Observacoes);

    public SupplierEditForm(ISupplierService service, SupplierEditData? data)
    {
        _service = service;
        _editingId = data?.Id;
        InitializeComponent();
        // When the CEP box reports an address, CepField.Fill writes it into the address, city and
        // state boxes.
        CepBox.AddressFound += address => CepField.Fill(address, AddressBox, CityBox, StateBox);

        FormTitle.Text = data is null ? "Novo fornecedor" : "Editar fornecedor";
        if (data is not null)
        {
            // Null optional fields become empty text, so no box holds null.
            RazaoBox.Text = data.RazaoSocial;
            FantasiaBox.Text = data.NomeFantasia ?? string.Empty;
            DocBox.Text = data.CpfCnpj ?? string.Empty;
            PhoneBox.Text = data.Telefone ?? string.Empty;
            EmailBox.Text = data.Email ?? string.Empty;
            CepBox.Text = data.Cep ?? string.Empty;
            AddressBox.Text = data.Endereco ?? string.Empty;
            CityBox.Text = data.Cidade ?? string.Empty;
            StateBox.Text = data.Estado ?? string.Empty;
            NotesBox.Text = data.Observacoes ?? string.Empty;
        }
        Loaded += (_, _) => RazaoBox.Focus();
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Razão social is the only field this form requires; any other rule shows up through the
        // service's result message.
        if (string.IsNullOrWhiteSpace(RazaoBox.Text))
        {
            ShowMessage("Informe a razão social.", false);
            RazaoBox.Focus();
            return;
        }

        _busy = true;
        SaveButton.IsEnabled = false;
        try
        {
            // Values go out exactly as typed, untrimmed, with empty boxes sent as empty strings.
            var input = new SupplierInput
            {
                RazaoSocial = RazaoBox.Text,
                NomeFantasia = FantasiaBox.Text,
                CpfCnpj = DocBox.Text,
                Telefone = PhoneBox.Text,
                Email = EmailBox.Text,
                Cep = CepBox.Text,
                Endereco = AddressBox.Text,
                Cidade = CityBox.Text,
                Estado = StateBox.Text,
                Observacoes = NotesBox.Text
            };
            CatalogActionResult result;
            if (_editingId is { } id)
            {
                // Número e bairro não estão na tela: mantém os gravados.
                var current = await _service.GetAsync(id);
                // If the supplier no longer exists, GetAsync's null makes both fields null, and
                // UpdateAsync still runs and reports its own result.
                input.Numero = current?.Numero;
                input.Bairro = current?.Bairro;
                result = await _service.UpdateAsync(id, input);
            }
            else
            {
                result = await _service.CreateAsync(input);
            }
            // The message is shown on failure as well, and the form stays open for correction.
            ShowMessage(result.Message, result.Success);
            if (result.Success) this.CloseParentFormAsSaved();
        }
        finally
        {
            // Runs even after an exception, so the user can try again.
            _busy = false;
            SaveButton.IsEnabled = true;
        }
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }
}
