using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using PdvHibrido.Core.Address;
using Serilog;

namespace PdvHibrido.App.Views.Forms;

/// <summary>
/// Campo de CEP com busca automatica: ao completar 8 digitos digitando, consulta a API e
/// dispara <see cref="AddressFound"/>.
/// </summary>
public partial class CepField : UserControl
{
    /// <summary>Servico de consulta (com cache), definido no startup pelo host da aplicacao.</summary>
    public static ICepLookupService? Service { get; set; }

    private CancellationTokenSource? _lookup;
    private string _lastLookedUp = string.Empty;

    public CepField()
    {
        InitializeComponent();
    }

    /// <summary>Disparado quando o endereco e localizado com sucesso.</summary>
    public event Action<CepAddress>? AddressFound;

    /// <summary>
    /// CEP atual do campo, como exibido. Ao definir, formata o valor e o marca como ja consultado.
    /// </summary>
    public string Text
    {
        get => Box.Text.Trim();
        set
        {
            Box.Text = Cep.Format(value);
            // Marking the value as already looked up stops a later TextChanged with these digits
            // from querying again.
            _lastLookedUp = Cep.Digits(value);
        }
    }

    /// <summary>
    /// Aceita apenas digitos (e o hifen enquanto editando o formato 99999-999). Letras sao
    /// descartadas antes de chegarem ao campo.
    /// </summary>
    private void Box_PreviewTextInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(c => char.IsDigit(c) || c == '-');

    /// <summary>Enter consulta imediatamente (mesmo com endereco ja preenchido).</summary>
    private void Box_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            _ = LookupAsync(force: true);
            e.Handled = true;
        }
    }

    private void Box_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Digitos colados: formata em 99999-999 movendo o cursor para o fim da string.
        var digits = Cep.Digits(Box.Text);
        // Eight digits with no hyphen (pasted or typed) are reformatted. Setting Text raises
        // TextChanged again with the 9-character form, and that second pass starts the lookup.
        // Returning here keeps it from running twice.
        if (digits.Length == 8 && Box.Text.Length == 8 && Box.IsKeyboardFocusWithin)
        {
            Box.Text = Cep.Format(digits);
            Box.CaretIndex = Box.Text.Length;
            return;
        }

        // The focus check keeps changes made in code (the Text setter, the result write-back) from
        // starting an automatic lookup.
        if (digits.Length == 8 && Box.IsKeyboardFocusWithin && digits != _lastLookedUp)
            _ = LookupAsync(force: false);
    }

    private void SearchButton_Click(object sender, RoutedEventArgs e)
        => _ = LookupAsync(force: true);

    /// <summary>
    /// Consulta o CEP digitado. Nao dispara se o CEP nao mudou desde a ultima consulta, salvo
    /// quando forcado. Atualiza o estado visual do campo entre buscando/resultado.
    /// </summary>
    private async Task LookupAsync(bool force)
    {
        var cep = Cep.Digits(Box.Text);
        // Enter and the button pass force, so the same CEP can be queried again.
        if (!force && cep == _lastLookedUp) return;

        if (Service is null)
        {
            ShowStatus("Busca de CEP indisponivel. Preencha o endereco manualmente.", "Warn");
            return;
        }

        // The previous request is cancelled so only one result can be shown.
        _lookup?.Cancel();
        var cts = _lookup = new CancellationTokenSource();
        // This is recorded before the await, so TextChanged events during the request with the
        // same digits do not start a second automatic lookup.
        _lastLookedUp = cep;
        SearchButton.IsEnabled = false;
        ShowStatus("Buscando endereco...", "TextMuted");

        try
        {
            var result = await Service.LookupAsync(cep, cts.Token);
            // A newer lookup or a repeated Enter cancelled this one while it was awaiting, so its
            // result is dropped and does not overwrite the newer status or address.
            if (cts.IsCancellationRequested) return;

            switch (result.Status)
            {
                case CepLookupStatus.Found when result.Address is not null:
                    // Writing the formatted CEP raises TextChanged. Its digits equal
                    // _lastLookedUp, so no new lookup starts.
                    Box.Text = result.Address.FormattedCep;
                    ShowStatus(result.Message, "Success");
                    AddressFound?.Invoke(result.Address);
                    break;
                case CepLookupStatus.Invalid:
                    _lastLookedUp = string.Empty; // cep invalido: permite consultar de novo apos corrigir
                    ShowStatus(result.Message, "Danger");
                    break;
                case CepLookupStatus.NotFound:
                    _lastLookedUp = string.Empty; // permite consultar de novo o mesmo CEP
                    ShowStatus(result.Message, "Warn");
                    break;
                default:
                    ShowStatus(result.Message, "Warn");
                    break;
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Clearing this lets the user retry the same CEP after an unexpected failure.
            _lastLookedUp = string.Empty;
            Log.Warning(ex, "Falha inesperada na busca de CEP");
            ShowStatus("Nao foi possivel consultar o CEP. Preencha o endereco manualmente.", "Warn");
        }
        finally
        {
            // Only the newest lookup re-enables the button. A superseded lookup finishing late
            // must not turn it back on while the current one is still running.
            if (ReferenceEquals(_lookup, cts)) SearchButton.IsEnabled = true;
        }
    }

    /// <summary>Exibe o status abaixo do campo com o texto <paramref name="text"/> e cor do recurso <paramref name="brushKey"/>.</summary>
    private void ShowStatus(string text, string brushKey)
    {
        StatusText.Text = text;
        // FindResource throws if the brush key is not in scope, so every key passed here must
        // exist as a resource.
        StatusText.Foreground = (Brush)FindResource(brushKey);
        StatusText.Visibility = Visibility.Visible;
    }

    /// <summary>Preenche logradouro, cidade e UF da venda a partir de um CEP. Nao preenche numero e complemento.</summary>
    public static void Fill(CepAddress address, TextBox addressBox, TextBox cityBox, TextBox stateBox)
    {
        cityBox.Text = address.City;
        stateBox.Text = address.State;

        // City and state were already written, so only the street field is left for the user to
        // fill.
        if (string.IsNullOrWhiteSpace(address.AddressLine))
        {
            // Cidade/UF conhecidos, mas o logradouro nao foi retornado: da o foco ao campo para o
            // usuario digitar o nome da rua.
            addressBox.Focus();
            addressBox.SelectAll();
            return;
        }

        addressBox.Text = address.AddressLine;
        // Deixa o cursor apos o nome da rua para o usuario digitar o numero sem apagar o resto.
        addressBox.Focus();
        // For example, a Street of length 5 puts the caret at index 5, right after the street
        // name. With no Street, the caret goes to the end.
        addressBox.CaretIndex = string.IsNullOrWhiteSpace(address.Street) ? addressBox.Text.Length : address.Street.Length;
    }
}
