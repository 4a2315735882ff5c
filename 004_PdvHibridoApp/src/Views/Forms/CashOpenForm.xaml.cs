/*
 * Opens a cash register with an opening change amount. Submitting checks for a logged-in user and
 * a non-negative amount, calls OpenAsync with the notes, shows the service's message and closes
 * the parent form on success. An optional hint passed to the constructor is added on a new line
 * under the hint already shown.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Operations;

namespace PdvHibrido.App.Views.Forms;

/// <summary>
/// Abertura de caixa (frente de caixa): registra o valor de troco (fundo de gaveta).
/// Um texto opcional é acrescentado à dica do formulário, explicando o motivo da abertura.
/// </summary>
public partial class CashOpenForm : UserControl
{
    private readonly ICashRegisterService _cash;
    private readonly AuthSession _session;
    private bool _busy;

    public CashOpenForm(ICashRegisterService cash, AuthSession session, string? hint = null)
    {
        _cash = cash;
        _session = session;
        InitializeComponent();
        // A blank or whitespace-only hint adds nothing, so no empty line is appended.
        if (!string.IsNullOrWhiteSpace(hint))
            HintText.Text = HintText.Text + "\n" + hint;
        Loaded += (_, _) => AmountBox.Focus();
    }

    private void AmountBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        => AmountBox.SelectAll();

    private void CancelButton_Click(object sender, RoutedEventArgs e)
        => Window.GetWindow(this)?.Close();

    private async void OpenButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // With no current user the id falls back to 0, which the check below rejects.
        var userId = _session.CurrentUser?.Id ?? 0;
        if (userId <= 0)
        {
            ShowMessage("Usuário não autenticado.", false);
            return;
        }

        // Zero is allowed, so a register can open with an empty drawer; only unparseable or
        // negative values are refused.
        if (!FormInputHelpers.TryParseDecimal(AmountBox.Text, out var openingBalance) || openingBalance < 0m)
        {
            ShowMessage("Valor de abertura inválido.", false);
            AmountBox.Focus();
            return;
        }

        // The busy flag and the disabled button stop a second open while the service call is
        // pending.
        _busy = true;
        OpenButton.IsEnabled = false;
        try
        {
            var result = await _cash.OpenAsync(userId, openingBalance, NotesBox.Text);
            ShowMessage(result.Message, result.Success);
            if (result.Success)
                this.CloseParentFormAsSaved();
        }
        finally
        {
            // Runs even when the open fails or throws, so the form stays usable for another
            // attempt.
            _busy = false;
            OpenButton.IsEnabled = true;
        }
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }
}
