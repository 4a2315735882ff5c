/*
 * Shows a read-only summary of the issuing company (legal name, document, city and state), loaded
 * from ICompanyService when the view appears, and refreshes it after the edit modal saves.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PdvHibrido.App.Dialogs;
using PdvHibrido.App.Views.Forms;
using PdvHibrido.Core.Security;

namespace PdvHibrido.App.Views;

/// <summary>
/// Cadastro da empresa emitente: resumo dos dados fiscais e da cidade, com o formulário
/// completo no modal.
/// </summary>
public partial class CompanyView : UserControl
{
    private readonly ICompanyService _company;

    public CompanyView(ICompanyService company)
    {
        _company = company;
        InitializeComponent();
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var c = await _company.GetAsync();
        // When there is a trade name, it is appended to the legal name in parentheses.
        SummaryLegalName.Text = string.IsNullOrWhiteSpace(c.TradeName) ? c.LegalName : $"{c.LegalName} ({c.TradeName})";
        SummaryDocument.Text = string.IsNullOrWhiteSpace(c.Document) ? "—" : c.Document;
        var city = c.City ?? "—";
        var state = c.State ?? "";
        // A missing city shows a dash. The state is appended after a slash only when it is not
        // blank, so no city with state SP shows "— / SP".
        SummaryCity.Text = string.IsNullOrWhiteSpace(state) ? city : $"{city} / {state}";
    }

    private async void EditButton_Click(object sender, RoutedEventArgs e)
    {
        var form = new CompanyEditForm(_company);
        // Only a true dialog result reloads the summary and shows the success message.
        if (EntityFormWindow.ShowFor(this, "Editar empresa", form, width: 640, height: 620) == true)
        {
            await LoadAsync();
            Show("Empresa salva.", true);
        }
    }

    private void Show(string message, bool ok)
    {
        MessageText.Text = message;
        MessageText.Foreground = (System.Windows.Media.Brush)FindResource(ok ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }
}
