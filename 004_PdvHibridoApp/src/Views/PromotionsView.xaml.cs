/*
 * Lists promotions and opens PromotionEditForm in an EntityFormWindow, with a null id for a new
 * promotion or the selected row's id for an edit. The list reloads after a true result.
 * ToggleButton_Click flips a promotion's active state and reloads on success. PromotionRow turns
 * each Promotion into list labels, and the wording of its kind and value depends on the promotion
 * kind.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.App.Views.Forms;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Settings;

namespace PdvHibrido.App.Views;

/// <summary>Promoções (nova / editar / ativar-inativar); a edição fica no <see cref="PromotionEditForm"/>.</summary>
public partial class PromotionsView : UserControl
{
    private readonly IPromotionService _service;
    /// <summary>
    /// Not used here except to hand it to PromotionEditForm.
    /// </summary>
    private readonly IProductService _products;
    /// <summary>
    /// Guards the active toggle against a second click while the service call is awaited.
    /// </summary>
    private bool _busy;

    public PromotionsView(IPromotionService service, IProductService products)
    {
        _service = service;
        _products = products;
        InitializeComponent();
        Loaded += async (_, _) => await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // Loads every promotion the service lists; there is no filter on this screen.
        var items = await _service.ListAsync();
        ItemsList.ItemsSource = items.Select(x => new PromotionRow(x)).ToList();
    }

    private async void NewButton_Click(object sender, RoutedEventArgs e) => await OpenFormAsync(null);

    private async void EditButton_Click(object sender, RoutedEventArgs e) => await OpenEditAsync();

    private async void ItemsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => await OpenEditAsync();

    private async Task OpenEditAsync()
    {
        if (ItemsList.SelectedItem is not PromotionRow row)
        {
            ShowMessage("Selecione uma promoção para editar.", success: false);
            return;
        }
        // Only the id reaches the editor; no copy of the row's data is handed over.
        await OpenFormAsync(row.Id);
    }

    private async Task OpenFormAsync(int? id)
    {
        var editor = new PromotionEditForm(_service, _products, id);
        // A null id gives the "new" title. Only a true result reloads and shows the confirmation.
        if (EntityFormWindow.ShowFor(this, id is null ? "Nova promoção" : "Editar promoção", editor, width: 960, height: 720) == true)
        {
            await ReloadAsync();
            ShowMessage("Promoção salva.", success: true);
        }
    }

    private async void ToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // The same message appears whether no row is selected or a toggle is still running.
        if (_busy || ItemsList.SelectedItem is not PromotionRow row) { ShowMessage("Selecione uma promoção.", false); return; }
        _busy = true;
        try
        {
            var result = await _service.ToggleActiveAsync(row.Id);
            ShowMessage(result.Message, result.Success);
            // Reloads only on success, so a failed toggle leaves the list as it was.
            if (result.Success) await ReloadAsync();
        }
        finally { _busy = false; }
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    private sealed class PromotionRow(Promotion p)
    {
        public int Id => p.Id;
        public string Code => p.Code;
        public string Name => p.Name;
        /// <summary>
        /// Any kind other than PercentOff and FixedPrice is labeled as a per-unit discount in
        /// reais.
        /// </summary>
        public string KindLabel => p.Kind switch
        {
            PromotionKind.PercentOff => "Desconto percentual",
            PromotionKind.FixedPrice => "Preço final fixo",
            _ => "Desconto em R$ por unidade"
        };
        /// <summary>
        /// For example, PercentOff with Value 12.5 shows "12.5%" with the culture's decimal
        /// separator; the other kinds show Value as currency.
        /// </summary>
        public string ValueLabel => p.Kind == PromotionKind.PercentOff
            ? p.Value.ToString("0.##", CultureInfo.CurrentCulture) + "%"
            : p.Value.ToString("C", CultureInfo.CurrentCulture);
        public string PeriodLabel => $"{p.StartsAt:dd/MM/yyyy} a {p.EndsAt:dd/MM/yyyy}";
        public string ScopeLabel => p.AppliesToAllProducts ? "Todos" : p.Products.Count.ToString(CultureInfo.CurrentCulture);
        public string StatusLabel => p.Active ? "Ativa" : "Inativa";
    }
}
