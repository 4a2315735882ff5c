/*
 * Loads the single company record into the form when the control loads, and on save writes it back
 * as a new Company with Id 1. Loading shows nulls as empty text and picks the tax regime item by
 * its Tag. Saving trims fields, turns blank ones into null, upper-cases the state and keeps the
 * regime within 1 to 3. While a save is running, the busy flag and the disabled button stop a
 * second one from starting.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Security;

namespace PdvHibrido.App.Views.Forms;

/// <summary>Editor dos dados do estabelecimento (unica linha, Id=1).</summary>
public partial class CompanyEditForm : UserControl
{
    private readonly ICompanyService _company;
    /// <summary>
    /// Set for the whole awaited save and cleared in finally, so a failed save does not leave the
    /// form locked.
    /// </summary>
    private bool _busy;

    public CompanyEditForm(ICompanyService company)
    {
        _company = company;
        InitializeComponent();
        // Runs on every Loaded event, so if the control is loaded again, unsaved edits are
        // replaced by the stored values.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var c = await _company.GetAsync();
        LegalNameBox.Text = c.LegalName;
        TradeNameBox.Text = c.TradeName ?? string.Empty;
        DocumentBox.Text = c.Document ?? string.Empty;
        IeBox.Text = c.StateRegistration ?? string.Empty;
        ImBox.Text = c.MunicipalRegistration ?? string.Empty;
        SelectRegime((int)c.TaxRegime);
        PhoneBox.Text = c.Phone ?? string.Empty;
        EmailBox.Text = c.Email ?? string.Empty;
        AddressBox.Text = c.Address ?? string.Empty;
        CityBox.Text = c.City ?? string.Empty;
        StateBox.Text = c.State ?? string.Empty;
        ZipBox.Text = c.Zip ?? string.Empty;
    }

    private void SelectRegime(int crt)
    {
        for (var i = 0; i < RegimeBox.Items.Count; i++)
        {
            // Compares text forms, so Tag "2" matches regime 2. If nothing matches, the first item
            // is selected.
            if (RegimeBox.Items[i] is ComboBoxItem item && item.Tag?.ToString() == crt.ToString())
            {
                RegimeBox.SelectedIndex = i;
                return;
            }
        }
        RegimeBox.SelectedIndex = 0;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (string.IsNullOrWhiteSpace(LegalNameBox.Text))
        {
            Show("Informe a razao social.", ok: false);
            return;
        }
        // If nothing is selected, or the Tag is not a number from 1 to 3, the regime becomes 1.
        // For example, Tag "5" gives 1.
        var crtTag = (RegimeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "1";
        if (!int.TryParse(crtTag, out var crt) || crt is < 1 or > 3) crt = 1;

        _busy = true;
        SaveButton.IsEnabled = false;
        try
        {
            var company = new Company
            {
                Id = 1,
                LegalName = LegalNameBox.Text.Trim(),
                TradeName = NullIfEmpty(TradeNameBox.Text),
                Document = NullIfEmpty(DocumentBox.Text),
                StateRegistration = NullIfEmpty(IeBox.Text),
                MunicipalRegistration = NullIfEmpty(ImBox.Text),
                TaxRegime = (TaxRegime)crt,
                Phone = NullIfEmpty(PhoneBox.Text),
                Email = NullIfEmpty(EmailBox.Text),
                Address = NullIfEmpty(AddressBox.Text),
                City = NullIfEmpty(CityBox.Text),
                State = string.IsNullOrWhiteSpace(StateBox.Text) ? null : StateBox.Text.Trim().ToUpperInvariant(),
                Zip = NullIfEmpty(ZipBox.Text)
            };

            await _company.SaveAsync(company);
            Show("Empresa salva.", ok: true);
            // Reached only if SaveAsync did not throw. On an error the form stays open and shows
            // the message.
            this.CloseParentFormAsSaved();
        }
        catch (Exception ex)
        {
            Show(ex.Message, ok: false);
        }
        finally
        {
            _busy = false;
            SaveButton.IsEnabled = true;
        }
    }

    private void ZipBox_AddressFound(PdvHibrido.Core.Address.CepAddress address) =>
        CepField.Fill(address, AddressBox, CityBox, StateBox);

    /// <summary>
    /// For example, "  ab " gives "ab" and "   " gives null.
    /// </summary>
    private static string? NullIfEmpty(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    private void Show(string message, bool ok)
    {
        MessageText.Text = message;
        MessageText.Foreground = (Brush)FindResource(ok ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }
}
