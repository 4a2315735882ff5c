/*
 * Loads the fiscal emission settings and then the list of fiscal documents when the view appears,
 * and lets the user edit and save settings, test the connection, retry pending documents and act
 * on one selected document. The last-read settings live in _saved. The status line and token hints
 * are recomputed from both the form controls and _saved, while _loading mutes that recomputation
 * as controls are filled. Every long action goes through RunAsync, which raises _busy, swaps the
 * button caption and turns errors into ShowMessage text. RefreshActions re-derives which row
 * buttons apply after each reload or selection change, reading FiscalRow snapshots with
 * preformatted pt-BR labels.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PdvHibrido.App.Printing;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Fiscal;

namespace PdvHibrido.App.Views;

/// Tela de Nota Fiscal (NFC-e): configuracao da emissao e lista das notas.
public partial class FiscalView : UserControl
{
    /// Do proprio fornecedor: cadastro de empresa, tokens por ambiente, CSCs e o
    /// upload do certificado.
    private const string FocusPanelUrl = "https://app.focusnfe.com.br/";

    private readonly IFiscalService _fiscal;
    private readonly ReceiptPrinter _printer;

    /// <summary>
    /// Holds the settings as last read. Its saved tokens feed only the hints and status, because
    /// the token boxes are blanked on every load.
    /// </summary>
    private NfceSettings _saved = new();
    /// <summary>
    /// True while RunAsync runs. Click handlers return early on it, and RefreshActions disables the
    /// row buttons from it.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set while LoadSettingsAsync fills controls, so the change events this raises do not call
    /// RefreshStatus midway. The finally block then calls it once.
    /// </summary>
    private bool _loading;

    public FiscalView(IFiscalService fiscal, ReceiptPrinter printer)
    {
        _fiscal = fiscal;
        _printer = printer;
        InitializeComponent();

        // Settings are loaded before documents. Loaded can fire again if the control is
        // re-attached to the visual tree, which reloads both.
        Loaded += async (_, _) =>
        {
            await LoadSettingsAsync();
            await LoadDocumentsAsync();
        };
    }

    /// <summary>
    /// Only an item whose Tag is the string "1" means Production. Any other selection, including
    /// none, falls back to Homologation. LoadSettingsAsync selects index 1 for Production, so this
    /// round-trips only if that item carries Tag "1".
    /// </summary>
    private FiscalEnvironment SelectedEnvironment
        => EnvironmentBox.SelectedItem is ComboBoxItem { Tag: "1" }
            ? FiscalEnvironment.Production
            : FiscalEnvironment.Homologation;

    private FiscalRow? SelectedRow => DocumentsList.SelectedItem as FiscalRow;

    /// <summary>
    /// Returns null for an empty or whitespace box and the trimmed text otherwise. Callers treat
    /// null as "nothing typed".
    /// </summary>
    private static string? Typed(PasswordBox box)
        => string.IsNullOrWhiteSpace(box.Password) ? null : box.Password.Trim();

    // ---------- configuracao ----------

    private async Task LoadSettingsAsync()
    {
        try
        {
            _loading = true;
            _saved = await _fiscal.GetSettingsAsync();
            EnabledSwitch.IsChecked = _saved.Enabled;
            SimulationBox.IsChecked = _saved.Simulation;
            EnvironmentBox.SelectedIndex = _saved.Environment == FiscalEnvironment.Production ? 1 : 0;
            // Saved tokens are never put back in the boxes; TokenHint shows them masked instead.
            HomologationTokenBox.Password = string.Empty;
            ProductionTokenBox.Password = string.Empty;
        }
        catch (Exception ex)
        {
            ShowMessage("Nao foi possivel ler a configuracao: " + ex.Message, false);
        }
        finally
        {
            _loading = false;
            RefreshStatus();
        }
    }

    private void Field_Changed(object sender, RoutedEventArgs e)
    {
        if (!_loading) RefreshStatus();
    }

    private void RefreshStatus()
    {
        HomologationHint.Text = TokenHint(HomologationTokenBox, _saved.HomologationToken);
        ProductionHint.Text = TokenHint(ProductionTokenBox, _saved.ProductionToken);

        var on = EnabledSwitch.IsChecked == true;
        EnabledLabel.Text = on ? "Ligada" : "Desligada";
        EnabledLabel.Foreground = (Brush)FindResource(on ? "Success" : "TextMuted");

        var environment = SelectedEnvironment;
        // A token counts if one is typed now or one is already saved for the selected environment.
        var hasToken = environment == FiscalEnvironment.Production
            ? Typed(ProductionTokenBox) != null || !string.IsNullOrWhiteSpace(_saved.ProductionToken)
            : Typed(HomologationTokenBox) != null || !string.IsNullOrWhiteSpace(_saved.HomologationToken);
        var simulation = SimulationBox.IsChecked == true;

        // Checks run in a fixed order: disabled, then simulation, then missing token, then
        // environment. Example: enabled, simulation off, Production selected, box empty and no
        // saved production token gives the missing-token line in "Danger".
        var (line, colorKey) = !on
            ? ("Desligada: as vendas saem so com o cupom nao fiscal.", "TextMuted")
            : simulation
                ? ("Modo simulacao: as notas sao de mentira, nada vai para a SEFAZ.", "Warn")
            : !hasToken
                ? ("Falta o token de " + FiscalLabels.Environment(environment).ToLowerInvariant()
                    + ": as notas ficam pendentes.", "Danger")
                : environment == FiscalEnvironment.Homologation
                    ? ("Homologacao: notas de teste, sem valor fiscal.", "Warn")
                    : ("Producao: emitindo NFC-e valendo em todas as vendas.", "Success");

        StatusText.Text = line;
        StatusText.Foreground = (Brush)FindResource(colorKey);
    }

    /// <summary>
    /// Returns one of three hints: a typed token wins, then a masked saved token, then "none
    /// saved".
    /// </summary>
    private static string TokenHint(PasswordBox box, string? saved)
    {
        if (Typed(box) != null) return "Novo token sera gravado ao salvar (protegido neste computador).";
        return string.IsNullOrWhiteSpace(saved)
            ? "Nenhum token salvo."
            : "Token salvo: " + NfceSettings.Mask(saved!) + ". Deixe em branco para manter.";
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        // The confirmation appears only when switching on real production emission. The default
        // button is No, so any answer other than Yes cancels the save.
        if (EnabledSwitch.IsChecked == true && SelectedEnvironment == FiscalEnvironment.Production
            && SimulationBox.IsChecked != true
            && MessageBox.Show(Window.GetWindow(this),
                "Em Producao todas as vendas passam a gerar NFC-e valendo na SEFAZ.\n\nJa testou em Homologacao?",
                "Emitir em producao",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        await RunAsync(SaveButton, "Salvando...", async () =>
        {
            // A blank token box is sent as null through Typed.
            await _fiscal.SaveSettingsAsync(new NfceSettings
            {
                Enabled = EnabledSwitch.IsChecked == true,
                Environment = SelectedEnvironment,
                HomologationToken = Typed(HomologationTokenBox),
                ProductionToken = Typed(ProductionTokenBox),
                Simulation = SimulationBox.IsChecked == true,
            });
            // Reloading refreshes _saved, clears the boxes again and recomputes the hints with the
            // newly saved tokens.
            await LoadSettingsAsync();
            ShowMessage("Configuracao salva neste computador.", true);
        });
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var environment = SelectedEnvironment;
        // Only a token typed in the box for the selected environment is passed, and it is null
        // when that box is blank.
        var token = environment == FiscalEnvironment.Production
            ? Typed(ProductionTokenBox)
            : Typed(HomologationTokenBox);
        await RunAsync(TestButton, "Testando...", async () =>
        {
            var result = await _fiscal.TestConnectionAsync(environment, token);
            ShowMessage(result.Message, result.Success);
        });
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        await RunAsync(RetryButton, "Enviando...", async () =>
        {
            var sent = await _fiscal.RetryPendingAsync();
            await LoadDocumentsAsync();
            // The message shows in the success color only when at least one note was sent.
            ShowMessage(sent == 0
                ? "Nenhuma nota enviada agora (sem pendentes, sem internet ou emissao desligada)."
                : $"{sent} nota(s) processada(s).", sent > 0);
        });
    }

    // ---------- notas ----------

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadDocumentsAsync();

    private async Task LoadDocumentsAsync()
    {
        try
        {
            // Remembers the selected Id so selection survives the rebuild. If that document is no
            // longer listed, FirstOrDefault leaves nothing selected.
            var selected = SelectedRow?.Id;
            var rows = (await _fiscal.ListAsync()).Select(d => new FiscalRow(d)).ToList();
            DocumentsList.ItemsSource = rows;
            DocumentsList.SelectedItem = rows.FirstOrDefault(r => r.Id == selected);
        }
        catch (Exception ex)
        {
            ShowMessage("Nao foi possivel listar as notas: " + ex.Message, false);
        }
        // Runs even after a failed load so the row buttons match the current list.
        RefreshActions();
    }

    private void DocumentsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => RefreshActions();

    private void RefreshActions()
    {
        var row = SelectedRow;
        // With no row, the pattern on a null status fails, so every row button stays off.
        // Resending is offered only for Pending, Rejected or Processing documents.
        EmitButton.IsEnabled = !_busy && row?.Status is FiscalDocumentStatus.Pending or FiscalDocumentStatus.Rejected or FiscalDocumentStatus.Processing;
        ValidateButton.IsEnabled = !_busy && row != null;
        PrintButton.IsEnabled = !_busy && row?.Status == FiscalDocumentStatus.Authorized;
        // The pattern binds before &&, so consulting needs an Authorized or Cancelled status and
        // also a non-blank QR code URL.
        ConsultButton.IsEnabled = !_busy && row?.Status is FiscalDocumentStatus.Authorized or FiscalDocumentStatus.Cancelled
            && !string.IsNullOrWhiteSpace(row?.QrCodeUrl);
    }

    private async void DocumentsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (SelectedRow is { } row) await ShowValidationAsync(row);
    }

    /// <summary>Reenvia a venda pra fiscal (a caixa registradora "bate outra vez").</summary>
    private async void Emit_Click(object sender, RoutedEventArgs e)
    {
        // The row is captured before awaiting, so a selection change during the call does not
        // change which sale is resent.
        if (_busy || SelectedRow is not { } row) return;
        await RunAsync(EmitButton, "Enviando...", async () =>
        {
            var result = await _fiscal.EmitForSaleAsync(row.SaleId);
            // The list is reloaded before the result is shown so the row reflects the new status.
            await LoadDocumentsAsync();
            ShowMessage(result.Message, result.Success);
        });
    }

    private async void Validate_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRow is { } row) await ShowValidationAsync(row);
    }

    /// <summary>Confere se o cadastro da empresa e dos produtos esta apto, listando o que falta.</summary>
    private async Task ShowValidationAsync(FiscalRow row)
    {
        try
        {
            // An empty problem list means the company and product data for this sale passed the
            // check.
            var problems = await _fiscal.ValidateSaleAsync(row.SaleId);
            var body = problems.Count == 0
                ? "Cadastro da empresa e dos produtos desta venda esta completo."
                : "Corrija e depois clique em Reenviar nota:\n\n• " + string.Join("\n• ", problems);
            // The document's last stored response is appended so both pieces of information appear
            // in one dialog.
            if (!string.IsNullOrWhiteSpace(row.Message))
            {
                body += "\n\nUltima resposta: " + row.Message;
            }
            MessageBox.Show(Window.GetWindow(this), body, "NFC-e da venda " + row.SaleLabel,
                MessageBoxButton.OK, problems.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            ShowMessage("Nao foi possivel conferir: " + ex.Message, false);
        }
    }

    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || SelectedRow is not { } row) return;
        await RunAsync(PrintButton, "Imprimindo...", async () =>
        {
            // Prints the sale's receipt again as a reprint; the service's result message is shown
            // as is.
            var result = await _printer.PrintSaleAsync(row.SaleId, reprint: true);
            ShowMessage(result.Message, result.Success);
        });
    }

    // ---------- consulta / painel ----------

    private void Consult_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedRow is not { } row || string.IsNullOrWhiteSpace(row.QrCodeUrl)) return;
        // Simulated documents have a QR code URL but nothing to look up, so the browser is not
        // opened.
        if (row.Simulated)
        {
            ShowMessage("Nota de simulacao: ela nao existe na SEFAZ.", false);
            return;
        }
        OpenUrl(row.QrCodeUrl);
    }

    private void OpenPanel_Click(object sender, RoutedEventArgs e) => OpenUrl(FocusPanelUrl);

    private void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the operating system open the URL in the default browser. On
            // failure the URL is shown so it can be copied by hand.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowMessage($"Abra no navegador: {url} ({ex.Message})", false);
        }
    }

    // ---------- plumbing ----------

    private async Task RunAsync(Button button, string busyText, Func<Task> action)
    {
        // _busy must be set before SetButtonsEnabled, because its RefreshActions call reads _busy
        // to switch the row buttons off.
        _busy = true;
        var original = button.Content;
        button.Content = busyText;
        SetButtonsEnabled(false);
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            ShowMessage("Erro: " + ex.Message, false);
        }
        finally
        {
            // The finally block restores the caption and buttons even when the action threw, since
            // the catch has already reported the error.
            button.Content = original;
            _busy = false;
            SetButtonsEnabled(true);
        }
    }

    private void SetButtonsEnabled(bool enabled)
    {
        // Only these three buttons are toggled directly; the row buttons follow from
        // RefreshActions.
        foreach (var button in new[] { SaveButton, TestButton, RetryButton })
        {
            button.IsEnabled = enabled;
        }
        RefreshActions();
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        // FindResource throws if a key is missing, so "Success" and "Danger" must be defined in
        // reachable resources.
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Shared culture for the row date and currency labels.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Read-only snapshot of a document for the list, copied once when rows are built. Fresh data
    /// needs LoadDocumentsAsync to rebuild the rows.
    /// </summary>
    private sealed class FiscalRow
    {
        public FiscalRow(FiscalDocument document)
        {
            Id = document.Id;
            SaleId = document.SaleId;
            Status = document.Status;
            Simulated = document.Simulated;
            QrCodeUrl = document.QrCodeUrl;
            // Uses the authorization time when present, else the creation time, converted to local
            // time, e.g. "05/03/2024 14:07".
            DateLabel = (document.AuthorizedAt ?? document.CreatedAt).ToLocalTime().ToString("dd/MM/yyyy HH:mm", PtBr);
            // Falls back to the sale id when the sale is not loaded, e.g. SaleId 42 gives "#42".
            SaleLabel = document.Sale?.SaleNumber ?? $"#{document.SaleId}";
            NumberLabel = document.Number ?? "-";
            Series = document.Series ?? "-";
            StatusLabel = FiscalLabels.Status(document.Status);
            // Simulated documents get " (sim.)" after the environment name.
            EnvironmentLabel = FiscalLabels.Environment(document.Environment) + (document.Simulated ? " (sim.)" : string.Empty);
            // Currency in pt-BR, so 12.5 is shown as "R$ 12,50".
            AmountLabel = document.Amount.ToString("C", PtBr);
            Attempts = document.Attempts;
            Message = document.Message ?? string.Empty;
            AccessKey = document.AccessKey ?? string.Empty;
        }

        public int Id { get; }
        public int SaleId { get; }
        public FiscalDocumentStatus Status { get; }
        public bool Simulated { get; }
        public string? QrCodeUrl { get; }

        public string DateLabel { get; }
        public string SaleLabel { get; }
        public string NumberLabel { get; }
        public string Series { get; }
        public string StatusLabel { get; }
        public string EnvironmentLabel { get; }
        public string AmountLabel { get; }
        public int Attempts { get; }
        public string Message { get; }
        public string AccessKey { get; }
    }
}
