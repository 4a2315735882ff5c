/*
 * A WPF form for creating or editing one customer. The constructor fills the controls from an
 * optional CustomerEditData snapshot and keeps its Id; without a snapshot the form is in create
 * mode. Saving parses the credit limit and payment term, builds a CustomerInput from every field,
 * and calls UpdateAsync when an Id is held or CreateAsync otherwise. It then shows the service's
 * message and closes the parent form as saved when the call succeeds.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.Catalog;

namespace PdvHibrido.App.Views.Forms;

public partial class CustomerEditForm : UserControl
{
    private readonly ICustomerService _service;
    /// <summary>
    /// Null means create mode. It is set once from data?.Id and read only when saving.
    /// </summary>
    private readonly int? _editingId;
    /// <summary>
    /// Blocks a second save while an awaited service call is still pending. It is cleared in the
    /// finally block together with re-enabling the button.
    /// </summary>
    private bool _busy;

    public sealed record CustomerEditData(int Id, int Codigo, string Nome, string? CpfCnpj, string? Telefone, string? Email,
        string? Endereco, string? Cidade, string? Estado, string? Cep,
        decimal LimiteCredito, int PaymentTermDays, bool IsFinalConsumer, bool IsTaxpayer, string? Observacoes, bool IsConsumidorFinal);

    public CustomerEditForm(ICustomerService service, CustomerEditData? data)
    {
        _service = service;
        _editingId = data?.Id;
        InitializeComponent();
        if (data == null)
        {
            FormTitle.Text = "Novo cliente";
            HintText.Text = "Codigo e gerado automaticamente (a partir de 2).";
        }
        else
        {
            // IsConsumidorFinal and IsFinalConsumer are separate flags. The first only changes the
            // title and hint and locks the name box; the second drives the checkbox and is sent
            // back on save.
            FormTitle.Text = data.IsConsumidorFinal ? "Consumidor Final" : "Editar cliente";
            HintText.Text = data.IsConsumidorFinal ? "Nao pode ser inativado. Nome fixo." : $"Codigo: {data.Codigo}";
            NomeBox.Text = data.Nome;
            NomeBox.IsEnabled = !data.IsConsumidorFinal;
            DocBox.Text = data.CpfCnpj ?? string.Empty;
            PhoneBox.Text = data.Telefone ?? string.Empty;
            EmailBox.Text = data.Email ?? string.Empty;
            // The "0.##" format drops trailing zeros and keeps at most two decimals, so 150.50
            // shows as 150.5 with the current culture's separator.
            LimitBox.Text = data.LimiteCredito.ToString("0.##", CultureInfo.CurrentCulture);
            TermDaysBox.Text = data.PaymentTermDays.ToString(CultureInfo.InvariantCulture);
            FinalConsumerBox.IsChecked = data.IsFinalConsumer;
            TaxpayerBox.IsChecked = data.IsTaxpayer;
            AddressBox.Text = data.Endereco ?? string.Empty;
            CityBox.Text = data.Cidade ?? string.Empty;
            StateBox.Text = data.Estado ?? string.Empty;
            CepBox.Text = data.Cep ?? string.Empty;
            NotesBox.Text = data.Observacoes ?? string.Empty;
        }
        // Focus is deferred to Loaded because the text box cannot take keyboard focus before the
        // control is in the visual tree.
        Loaded += (_, _) => NomeBox.Focus();
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        _busy = true;
        SaveButton.IsEnabled = false;
        try
        {
            if (!TryParseDecimal(LimitBox.Text, out var limit))
            {
                ShowMessage("Limite de credito invalido.", success: false);
                return;
            }
            // Surrounding spaces are trimmed, so " 30 " becomes 30. Zero is accepted; negative or
            // non-numeric text is rejected.
            if (!int.TryParse(TermDaysBox.Text.Trim(), out var paymentTermDays) || paymentTermDays < 0)
            {
                ShowMessage("Prazo de fiado invalido.", success: false);
                return;
            }

            var input = new CustomerInput
            {
                Nome = NomeBox.Text,
                CpfCnpj = DocBox.Text,
                Telefone = PhoneBox.Text,
                Email = EmailBox.Text,
                LimiteCredito = limit,
                PaymentTermDays = paymentTermDays,
                IsFinalConsumer = FinalConsumerBox.IsChecked == true,
                IsTaxpayer = TaxpayerBox.IsChecked == true,
                Endereco = AddressBox.Text,
                Cidade = CityBox.Text,
                Estado = StateBox.Text,
                Cep = CepBox.Text,
                Observacoes = NotesBox.Text
            };

            var result = _editingId is { } id
                ? await _service.UpdateAsync(id, input)
                : await _service.CreateAsync(input);
            ShowMessage(result.Message, result.Success);
            if (result.Success)
            {
                // On failure the form stays open with the error message and can be saved again.
                this.CloseParentFormAsSaved();
            }
        }
        finally
        {
            _busy = false;
            SaveButton.IsEnabled = true;
        }
    }

    private void CepBox_AddressFound(PdvHibrido.Core.Address.CepAddress address)
    {
        CepField.Fill(address, AddressBox, CityBox, StateBox);
    }

    private static bool TryParseDecimal(string? text, out decimal value)
        => FormInputHelpers.TryParseDecimal(text, out value);

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        // The brush comes from the resources named "Success" or "Danger". FindResource throws if
        // neither can be resolved.
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }
}
