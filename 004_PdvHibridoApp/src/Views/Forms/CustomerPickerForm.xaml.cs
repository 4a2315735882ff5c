/*
 * Loads the customer list once when the control appears and caches, for each customer, a
 * lowercased unaccented text of code and name plus a digits-only string of CPF/CNPJ and phone.
 * Every keystroke re-filters that cache in memory. Pick builds the control, shows it modally
 * through EntityFormWindow, and returns SelectedCustomer only when the window reports saved.
 * Enter, double-click and the select button all go through Confirm. Confirm is the only place that
 * sets SelectedCustomer and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;

namespace PdvHibrido.App.Views.Forms;

/// <summary>
/// Escolhedor de cliente para modais: busca unificada (nome, código, CPF/CNPJ,
/// telefone, contém, sem acento). Ao confirmar, fecha como salvo e entrega
/// <see cref="SelectedCustomer"/>.
/// </summary>
public partial class CustomerPickerForm : UserControl
{
    /// <summary>
    /// Caps the rows bound to the list, while the count text still reports the full number of
    /// matches.
    /// </summary>
    private const int MaxResults = 200;

    private readonly ICustomerService _customers;
    private readonly bool _excludeConsumidorFinal;
    /// <summary>
    /// Stays empty until the Loaded handler finishes, so a filter run before then shows no rows.
    /// </summary>
    private List<(Customer Customer, string Haystack, string Digits)> _all = new();

    public CustomerPickerForm(ICustomerService customers, bool excludeConsumidorFinal = false)
    {
        _customers = customers;
        _excludeConsumidorFinal = excludeConsumidorFinal;
        InitializeComponent();

        Loaded += async (_, _) =>
        {
            var all = await _customers.ListAsync(null, true);
            // Consumidor-final customers are dropped only when the flag is set. Codigo "12" and
            // Nome "José Silva" give the haystack "12 jose silva". CpfCnpj "123.456.789-00" with
            // Telefone "(11) 9999" gives the digits "12345678900119999".
            _all = all
                .Where(c => !_excludeConsumidorFinal || !c.IsConsumidorFinal)
                .Select(c => (c, Normalize($"{c.Codigo} {c.Nome}"), DigitsOnly(c.CpfCnpj + " " + c.Telefone)))
                .ToList();
            ApplyFilter();
            SearchBox.Focus();
        };
    }

    /// <summary>Cliente escolhido; nulo quando o usuário cancela.</summary>
    public Customer? SelectedCustomer { get; private set; }

    /// <summary>
    /// Abre o escolhedor modal e devolve o cliente escolhido (ou null ao
    /// cancelar/Esc).
    /// </summary>
    public static Customer? Pick(DependencyObject owner, ICustomerService customers,
        bool excludeConsumidorFinal = false)
    {
        var form = new CustomerPickerForm(customers, excludeConsumidorFinal);
        var saved = EntityFormWindow.ShowFor(owner, "Buscar cliente", form,
            width: 640, height: 520);
        return saved == true ? form.SelectedCustomer : null;
    }

    /// <summary>Normaliza busca (trim, caixa baixa, sem acento).</summary>
    internal static string Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // FormD splits an accented letter into its base letter and a combining mark, and the loop
        // drops the marks. For example, " Ção" becomes "cao".
        var text = value.Trim().ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        var builder = new System.Text.StringBuilder(text.Length);
        foreach (var ch in text)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
                builder.Append(ch);
        return builder.ToString();
    }

    /// <summary>
    /// Keeps every character that char.IsDigit accepts and drops all punctuation and spaces; null
    /// gives an empty string.
    /// </summary>
    internal static string DigitsOnly(string? value)
        => value is null ? string.Empty : new string(value.Where(char.IsDigit).ToArray());

    private void ApplyFilter()
    {
        // Terms and digits are both taken from the same raw text: terms are split on spaces after
        // normalizing, and digits are the whole input's digits joined.
        var terms = Normalize(SearchBox.Text).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var digits = DigitsOnly(SearchBox.Text);
        var matched = _all.Where(x =>
        {
            // An empty or blank search lists every cached customer.
            if (terms.Length == 0) return true;
            var nameAndCode = x.Haystack;
            // Every term must match. A term matches if it appears in the name/code text, or if it
            // holds at least three digits that occur in the document/phone digits. For example,
            // "silva 9999" matches on both terms.
            var textMatch = terms.All(t => nameAndCode.Contains(t, StringComparison.Ordinal)
                || (DigitsOnly(t).Length >= 3 && x.Digits.Contains(DigitsOnly(t), StringComparison.Ordinal)));
            // Catches digit runs split by spaces. "11 9999" fails term by term because "11" has
            // only two digits, but the joined "119999" is found in the digits string.
            var digitMatch = digits.Length >= 3 && x.Digits.Contains(digits, StringComparison.Ordinal);
            return textMatch || digitMatch;
        }).Select(x => x.Customer).ToList();

        ResultsList.ItemsSource = matched.Take(MaxResults).ToList();
        // Preselects the top hit so Enter in the search box confirms it at once.
        if (matched.Count > 0) ResultsList.SelectedIndex = 0;
        CountText.Text = matched.Count > MaxResults
            ? $"{matched.Count} clientes (mostrando {MaxResults}; refine a busca)"
            : $"{matched.Count} cliente(s)";
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                Confirm();
                e.Handled = true;
                break;
            case Key.Down:
                if (ResultsList.Items.Count > 0)
                {
                    // From no selection (-1) this moves to row 0, and it stops at the last row.
                    // Focus then moves to that row's container, which can be null when the row is
                    // not generated, and then focus stays put.
                    var next = Math.Min(ResultsList.SelectedIndex + 1, ResultsList.Items.Count - 1);
                    ResultsList.SelectedIndex = Math.Max(0, next);
                    (ResultsList.ItemContainerGenerator.ContainerFromIndex(ResultsList.SelectedIndex)
                        as ListViewItem)?.Focus();
                    e.Handled = true;
                }
                break;
        }
    }

    private void ResultsList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { Confirm(); e.Handled = true; }
    }

    private void ResultsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Confirm();

    private void SelectButton_Click(object sender, RoutedEventArgs e) => Confirm();

    private void Confirm()
    {
        // Without a selection nothing happens and the window stays open.
        if (ResultsList.SelectedItem is not Customer customer) return;
        SelectedCustomer = customer;
        this.CloseParentFormAsSaved();
    }
}
