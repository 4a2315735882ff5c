/*
 * Merges a source comanda, identified only by the id the caller passes in, into a target picked
 * from a caller-supplied candidate list. The constructor turns the candidates into labelled
 * options, and the merge click checks the logged-in user and the selection before calling
 * MergeAsync. It then shows the service's message and closes the hosting form as saved when the
 * merge succeeds. The _busy flag and the disabled button keep a second click from starting another
 * merge while one is awaiting.
 */
using System.Windows;
using System.Windows.Controls;
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Comandas;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;

namespace PdvHibrido.App.Views.Forms;

/// <summary>Junta uma comanda de origem (já carregada) em outra aberta.</summary>
public partial class ComandaMergeForm: UserControl {
    private readonly IComandaService _comandas;
    private readonly AuthSession _session;
    private readonly int _sourceId;
    private bool _busy;

    public ComandaMergeForm(
        IComandaService comandas, AuthSession session,
        int sourceComandaId, string sourceDisplayNumber,
        IReadOnlyList<Comanda> targetCandidates) {
        _comandas = comandas;
        _session = session;
        _sourceId = sourceComandaId;

        InitializeComponent();
        SourceText.Text = "Comanda "+sourceDisplayNumber;
        // Each option's label falls back from Label to the customer's name to "sem identificação",
        // then appends the total as currency in the current culture. For example, comanda 12 with
        // neither a label nor a customer reads "Comanda 12 — sem identificação · " followed by the
        // formatted total.
        TargetBox.ItemsSource = targetCandidates.Select(c => new TargetOption(
            c.Id,
            $"Comanda {c.DisplayNumber} — {c.Label ?? c.Customer?.Nome ?? "sem identificação"} · "+
            c.Total.ToString("C", System.Globalization.CultureInfo.CurrentCulture))).ToList();
        // An empty candidate list leaves nothing selected, so a click reports that a target must
        // be chosen.
        if (TargetBox.Items.Count > 0)
            TargetBox.SelectedIndex = 0;
    }

    private async void MergeButton_Click(object sender, RoutedEventArgs e) {
        if (_busy) return;
        // A missing user and an id of zero or less are both treated as not authenticated.
        var userId = _session.CurrentUser?.Id ?? 0;
        if (userId <= 0) {
            ShowMessage("Usuário não autenticado.", false);
            return;
        }
        // SelectedValue is not an int when nothing is selected, which stops the merge here.
        if (TargetBox.SelectedValue is not int targetId) {
            ShowMessage("Selecione a comanda destino.", false);
            return;
        }
        _busy = true;
        MergeButton.IsEnabled = false;
        try {
            var result = await _comandas.MergeAsync(_sourceId, targetId, userId);
            ShowMessage(result.Message, result.Success);
            if (result.Success)
                this.CloseParentFormAsSaved();
        }
        finally {
            _busy = false;
            MergeButton.IsEnabled = true;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) {
        var window = Window.GetWindow(this);
        // Closes the hosting window with a false result, which tells the caller that nothing was
        // saved.
        if (window is not null) window.DialogResult = false;
    }

    private void ShowMessage(string message, bool success) {
        MessageText.Text = message;
        // The "Success" and "Danger" brushes must be resolvable from this control's resources.
        MessageText.Foreground = (System.Windows.Media.Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    private sealed record TargetOption(int Id, string Label);
}
