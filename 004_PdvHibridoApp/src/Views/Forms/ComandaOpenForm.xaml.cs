/*
 * Collects the data for a new comanda: its kind, an optional display number, a label, an optional
 * customer and notes. It packs these into an OpenComandaRequest and sends that to OpenAsync. On
 * success, the returned Comanda is exposed through Created and the hosting form closes as saved so
 * the caller can read it. The customer list loads asynchronously once the control is loaded. Focus
 * goes to the number box when no number was prefilled and to the label box otherwise. A _busy flag
 * and the disabled button block a second submission while one is pending.
 */
using System.Windows;
using System.Windows.Controls;
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Comandas;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;

namespace PdvHibrido.App.Views.Forms;

/// <summary>Abre uma comanda (ficha, nome ou mesa) e a devolve para o chamador.</summary>
public partial class ComandaOpenForm: UserControl {
    private readonly IComandaService _comandas;
    private readonly ICustomerService _customers;
    private readonly AuthSession _session;
    private bool _busy;

    public ComandaOpenForm(IComandaService comandas, ICustomerService customers, AuthSession session,
        string? number = null) {
        _comandas = comandas;
        _customers = customers;
        _session = session;

        InitializeComponent();
        // Three kinds are offered, and the numbered ticket is preselected.
        KindBox.ItemsSource = new[] {
            new KindOption(ComandaKind.NumberedTicket, "Ficha numerada"),
            new KindOption(ComandaKind.NamedTab, "Nome do cliente"),
            new KindOption(ComandaKind.Table, "Mesa"),
        };
        KindBox.DisplayMemberPath = "Label";
        KindBox.SelectedIndex = 0;
        DisplayNumberBox.Text = number ?? string.Empty;

        // The customer list is fetched on Loaded rather than in the constructor because the call
        // is async.
        Loaded += async (_, _) => {
            CustomerBox.ItemsSource = await _customers.ListAsync(null, true);
            if (string.IsNullOrEmpty(number))
                DisplayNumberBox.Focus();
            else
                LabelBox.Focus();
        };
    }

    /// <summary>
    /// Stays null until an open succeeds, and also stays null if the result's Data is not a
    /// Comanda.
    /// </summary>
    public Comanda? Created { get; private set; }

    private void KindBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
        // Returns without changes when the caption element does not exist yet or no kind is
        // selected.
        if (LabelCaption is null || KindBox.SelectedItem is not KindOption kind)
            return;
        LabelCaption.Text = kind.Kind switch {
            ComandaKind.NamedTab => "Nome na comanda",
            ComandaKind.Table => "Mesa",
            _ => "Identificação (opcional)",
        };
    }

    private async void OpenButton_Click(object sender, RoutedEventArgs e) {
        if (_busy) return;
        var userId = _session.CurrentUser?.Id ?? 0;
        if (userId <= 0) {
            ShowMessage("Usuário não autenticado.", false);
            return;
        }

        // Falls back to a numbered ticket when no kind is selected.
        var kind = KindBox.SelectedItem is KindOption k ? k.Kind : ComandaKind.NumberedTicket;
        // Only numbered tickets may leave the label blank, and whitespace alone counts as blank.
        // For example, a Table with "  " shows "Informe a mesa." and puts focus back on the label
        // box.
        if (kind != ComandaKind.NumberedTicket && string.IsNullOrWhiteSpace(LabelBox.Text)) {
            ShowMessage(kind == ComandaKind.Table ? "Informe a mesa." : "Informe o nome na comanda.", false);
            LabelBox.Focus();
            return;
        }
        // When no customer is selected, the request carries a null customer.
        int? customerId = CustomerBox.SelectedValue is int id ? id : null;
        // A blank display number is sent as null and any other value is trimmed. Label and Notes
        // are sent exactly as typed.
        var request = new OpenComandaRequest {
            DisplayNumber = string.IsNullOrWhiteSpace(DisplayNumberBox.Text) ? null : DisplayNumberBox.Text.Trim(),
            Label = LabelBox.Text,
            Kind = kind,
            CustomerId = customerId,
            Notes = NotesBox.Text,
            OpenedByUserId = userId,
        };
        _busy = true;
        OpenButton.IsEnabled = false;
        try {
            var result = await _comandas.OpenAsync(request);
            // On failure the form stays open with the service's message, and the finally block
            // re-enables the button for a retry.
            if (!result.Success) {
                ShowMessage(result.Message, false);
                return;
            }
            Created = result.Data as Comanda;
            this.CloseParentFormAsSaved();
        }
        finally {
            _busy = false;
            OpenButton.IsEnabled = true;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) {
        var window = Window.GetWindow(this);
        if (window is not null) window.DialogResult = false;
    }

    private void ShowMessage(string message, bool success) {
        MessageText.Text = message;
        MessageText.Foreground = (System.Windows.Media.Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    private sealed record KindOption(ComandaKind Kind, string Label);
}
