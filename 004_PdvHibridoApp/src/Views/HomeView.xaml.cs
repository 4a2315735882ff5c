/*
 * Builds the start screen: a greeting header, shortcut tiles filtered by the session's
 * permissions, alert cards, an embedded dashboard panel, and a database backup action. The Loaded
 * handler renders the header and tiles once, then awaits alerts and dashboard loading together.
 * Every card, shortcut or alert, comes from Tile and navigates by handing its tag to the navigate
 * callback supplied by the host. FitColumns reshapes both grids whenever their content or the
 * scroller width changes. Backup copies the local SQLite database with VACUUM INTO, and its button
 * is hidden when the network settings mark this machine as a terminal.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using PdvHibrido.Core;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Operations;
using Microsoft.Data.Sqlite;
using PdvHibrido.Core.Network;

namespace PdvHibrido.App.Views;

/// <summary>Tela inicial com atalhos conforme as permissões do usuário.</summary>
public partial class HomeView : UserControl
{
    /// <summary>
    /// Fixed pt-BR culture used for the date line and every currency amount, whatever the machine's
    /// current culture is.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    private readonly AuthSession _session;
    private readonly IReportService _reports;
    private readonly IFinanceService _finance;
    private readonly ICashRegisterService _cash;
    private readonly IProductService _products;
    /// <summary>
    /// Receives a tag such as "pos", "cash" or "reports"; the host decides which screen each tag
    /// opens.
    /// </summary>
    private readonly Action<string> _navigate;
    /// <summary>
    /// Makes the Loaded handler run only once; WPF can raise Loaded again when the control is
    /// re-attached, and without this flag the services would be queried again.
    /// </summary>
    private bool _loaded;

    public HomeView(AuthSession session, IReportService reports, IFinanceService finance,
        ICashRegisterService cash, IProductService products, Action<string> navigate)
    {
        _session = session;
        _reports = reports;
        _finance = finance;
        _cash = cash;
        _products = products;
        _navigate = navigate;
        InitializeComponent();

        var network = NetworkSettings.Current;
        if (network.IsTerminal)
        {
            // If ServerBaseUri returns null, the null-conditional leaves the parentheses empty
            // instead of throwing.
            DbFileText.Text = $"No computador servidor ({network.ServerBaseUri()?.Authority}). O backup é feito por lá.";
            BackupButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            DbFileText.Text = AppPaths.DatabasePath;
        }

        Loaded += async (_, _) =>
        {
            if (_loaded) return;
            _loaded = true;
            RenderHeader();
            RenderActions();
            // Both loads start before either is awaited, so the slower one sets the total wait.
            await Task.WhenAll(LoadAlertsAsync(), LoadDashboardAsync());
        };
    }

    private bool CanSell => _session.CanAccessPos;
    private bool CanManage => _session.CanAccessCatalog;
    /// <summary>
    /// Anyone who can sell or manage sees reports, so the reports tile and the embedded dashboard
    /// share this rule.
    /// </summary>
    private bool CanSeeReports => CanSell || CanManage;

    private void RenderHeader()
    {
        var hour = DateTime.Now.Hour;
        // Boundaries by hour: 0–11 gives "Bom dia", 12–17 "Boa tarde", 18–23 "Boa noite".
        var greeting = hour < 12 ? "Bom dia" : hour < 18 ? "Boa tarde" : "Boa noite";
        // Takes the first non-empty word of the user's name; a null user or blank name yields
        // null, and the greeting then omits the comma and name.
        var firstName = (_session.CurrentUser?.Name ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        GreetingText.Text = string.IsNullOrEmpty(firstName) ? $"{greeting}!" : $"{greeting}, {firstName}!";

        var today = DateTime.Now.ToString("dddd, d 'de' MMMM 'de' yyyy", PtBr);
        // pt-BR weekday names come out in lowercase, so only the first character is uppercased,
        // e.g. "segunda-feira" becomes "Segunda-feira".
        DateText.Text = char.ToUpper(today[0], PtBr) + today[1..];
    }

    /// <summary>Cria os atalhos conforme o que o usuário pode acessar — sem "atalhos mortos".</summary>
    private void RenderActions()
    {
        // Each tuple holds the tag sent on click, icon, title, hint and whether this session may
        // use it; disallowed tiles are omitted, not disabled.
        var tiles = new[]
        {
            (tag: "pos", icon: PackIconKind.BarcodeScan, title: "Vender", hint: "Abrir o PDV", allowed: CanSell),
            (tag: "comandas", icon: PackIconKind.ClipboardTextOutline, title: "Comandas", hint: "Fichas abertas", allowed: CanSell),
            (tag: "cash", icon: PackIconKind.CashRegister, title: "Caixa", hint: "Abrir, sangria, fechar", allowed: CanSell),
            (tag: "products", icon: PackIconKind.PackageVariant, title: "Produtos", hint: "Cadastro e preços", allowed: CanManage),
            (tag: "receivables", icon: PackIconKind.CashPlus, title: "Contas a receber", hint: "Fiado e recebimentos", allowed: CanManage),
            (tag: "reports", icon: PackIconKind.ChartLine, title: "Relatórios", hint: "Vendas, margem, estoque", allowed: CanSeeReports),
        };

        // Cleared first so a repeated render does not duplicate tiles.
        ActionsGrid.Children.Clear();
        foreach (var tile in tiles.Where(t => t.allowed))
        {
            ActionsGrid.Children.Add(Tile(tile.tag, tile.icon, tile.title, tile.hint, "Accent"));
        }
        // Column counts depend on how many children each grid has, so this must run after the
        // tiles are added.
        FitColumns();
    }

    /// <summary>
    /// Ajusta quantas colunas cabem na largura disponível. Em largura mínima (1024x768)
    /// os cards ficariam "achatados" se houvesse muitas colunas; com poucos atalhos
    /// liberados no nível do usuário, o número de colunas não é fixo.
    /// </summary>
    private void FitColumns()
    {
        // Truncates width / minTile, then clamps it between 1 and the item count. Example: width
        // 876 and minTile 200 give 4; with 6 tiles that is 4 columns, with 2 tiles only 2.
        int Fit(double width, double minTile, int count) =>
            Math.Max(1, Math.Min(count, (int)(width / minTile)));

        var width = Math.Max(0, Scroller.ActualWidth - 24);
        // Before the first layout ActualWidth is 0, so the method returns and leaves the columns
        // as they are; Scroller_SizeChanged calls it again once a width exists.
        if (width <= 0) return;

        // Math.Max keeps the upper bound at 1 when a grid is empty, so Fit never returns 0
        // columns.
        ActionsGrid.Columns = Fit(width, 200, Math.Max(1, ActionsGrid.Children.Count));
        AlertsGrid.Columns = Fit(width, 280, Math.Max(1, AlertsGrid.Children.Count));
    }

    private void Scroller_SizeChanged(object sender, SizeChangedEventArgs e) => FitColumns();

    private async Task LoadAlertsAsync()
    {
        AlertsGrid.Children.Clear();

        // A failing query jumps to the catch; cards added before it stay on screen and the later
        // sections are skipped.
        try
        {
            // Caixa aberto/fechado — o informativo mais útil para quem vende.
            if (CanSell && _session.CurrentUser is { } user)
            {
                var open = await _cash.GetOpenForUserAsync(user.Id);
                // A null result means no open register for this user; the header chip and the
                // alert card both reflect that.
                SetCashChip(open);

                AlertsGrid.Children.Add(open is null
                    ? Tile("cash", PackIconKind.CashRegister, "Caixa fechado", "Abra o caixa para começar a vender", "Danger")
                    : Tile("cash", PackIconKind.CashCheck, $"Caixa #{open.Id} aberto",
                        $"Desde {open.OpenedAt:dd/MM HH:mm} · troco inicial {open.OpeningAmount.ToString("C", PtBr)}",
                        "Success"));
            }

            // Estoque: produtos que controlam estoque, com quantidade negativa ou no/abaixo do mínimo.
            if (CanSell || CanManage)
            {
                // Only active products with TracksStock set are counted.
                var tracked = (await _products.ListAsync(activeOnly: true)).Where(p => p.TracksStock).ToList();
                var negative = tracked.Count(p => p.StockQuantity < 0);
                // The two counts are disjoint: low needs non-negative stock and a positive
                // minimum, so a minimum of 0 never counts as low. Stock 3 with minimum 5 is low;
                // stock -2 is only negative.
                var low = tracked.Count(p => p.StockQuantity >= 0 && p.MinimumStock > 0 && p.StockQuantity <= p.MinimumStock);
                // Example: low 2 and negative 1 give "2 abaixo do mínimo · 1 negativo(s)".
                var stockText = (low, negative) switch
                {
                    (0, 0) => "Nenhum produto abaixo do mínimo",
                    (var l, 0) => $"{l} abaixo do estoque mínimo",
                    (0, var n) => $"{n} com estoque negativo",
                    (var l, var n) => $"{l} abaixo do mínimo · {n} negativo(s)"
                };
                AlertsGrid.Children.Add(Tile("stock", PackIconKind.Warehouse, low + negative == 0 ? "Estoque em dia" : "Repor estoque",
                    stockText, low + negative == 0 ? "Success" : "Warn"));
            }

            // Títulos vencidos: visão financeira pertence ao gerente.
            if (CanManage)
            {
                var dash = await _finance.GetDashboardAsync();
                var hasOverdue = dash.OverdueReceivables > 0 || dash.OverduePayables > 0;
                var text = hasOverdue
                    ? $"A receber {dash.OverdueReceivables.ToString("C", PtBr)} · a pagar {dash.OverduePayables.ToString("C", PtBr)}"
                    : $"Em aberto: receber {dash.OpenReceivables.ToString("C", PtBr)} · pagar {dash.OpenPayables.ToString("C", PtBr)}";
                // Goes to payables only when nothing is overdue to receive but something is
                // overdue to pay; every other case, including nothing overdue, goes to
                // receivables.
                AlertsGrid.Children.Add(Tile(dash.OverdueReceivables == 0 && dash.OverduePayables > 0 ? "payables" : "receivables",
                    PackIconKind.CalendarClock, hasOverdue ? "Contas vencidas" : "Nenhuma conta vencida", text,
                    hasOverdue ? "Danger" : "Success"));
            }
        }
        catch (Exception ex)
        {
            // The error is only logged, so the home screen still opens with whatever cards were
            // added.
            Serilog.Log.Warning(ex, "Falha ao carregar alertas da tela inicial");
        }

        // Title and grid collapse together when no card was added, e.g. the permissions allow none
        // or the first query failed.
        AlertsTitle.Visibility = AlertsGrid.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        AlertsGrid.Visibility = AlertsGrid.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        FitColumns();
    }

    private void SetCashChip(CashRegister? open)
    {
        // One colour when no register is open, another when one is.
        var color = (Color)ColorConverter.ConvertFromString(open is null ? "#C92A2A" : "#2B8A3E");
        // Background reuses that colour at alpha 28 of 255 for a faint tint; icon and text get the
        // full colour.
        CashChip.Background = new SolidColorBrush(Color.FromArgb(28, color.R, color.G, color.B));
        CashChipIcon.Foreground = CashChipText.Foreground = new SolidColorBrush(color);
        CashChipText.Text = open is null ? "Caixa fechado" : $"Caixa #{open.Id} aberto";
        CashChip.Visibility = Visibility.Visible;
    }

    /// <summary>O painel de gestão fica embutido na tela inicial.</summary>
    private async Task LoadDashboardAsync()
    {
        if (!CanSeeReports)
        {
            // Only the header is collapsed; DashboardHost keeps no content.
            DashboardHeader.Visibility = Visibility.Collapsed;
            return;
        }

        var panel = new Reports.DashboardOverview(_reports)
        {
            EmbeddedInPage = true
        };
        // notify: false selects the preset without firing its change event, so the single load
        // happens through the explicit refresh below.
        panel.Filters.SelectPreset("today", notify: false);
        DashboardHost.Content = panel;
        await panel.RefreshAsync();
    }

    /// <summary>Atalho clicável: ícone colorido + título + dica.</summary>
    private Button Tile(string tag, PackIconKind icon, string title, string hint, string toneKey)
    {
        // toneKey is a resource key such as "Accent", "Success", "Warn" or "Danger"; FindResource
        // throws when the key is not found.
        var tone = (Brush)FindResource(toneKey);
        var iconChip = new Border
        {
            Width = 38,
            Height = 38,
            CornerRadius = new CornerRadius(10),
            Background = tone is SolidColorBrush sb
                ? new SolidColorBrush(Color.FromArgb(30, sb.Color.R, sb.Color.G, sb.Color.B))
                : (Brush)FindResource("AccentSoft"),
            Child = new PackIcon
            {
                Kind = icon,
                Width = 20,
                Height = 20,
                Foreground = tone,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        var labels = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("TextPrimary"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        labels.Children.Add(new TextBlock
        {
            Text = hint,
            FontSize = 12,
            Margin = new Thickness(0, 2, 0, 0),
            Foreground = (Brush)FindResource("TextMuted"),
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        var content = new DockPanel();
        // The chip docks left and the labels, added last, fill the remaining width because
        // DockPanel fills its last child by default.
        DockPanel.SetDock(iconChip, Dock.Left);
        content.Children.Add(iconChip);
        content.Children.Add(labels);

        // The tooltip carries the full title and hint, since both text lines may be cut with
        // ellipsis.
        var button = new Button { Style = (Style)FindResource("HomeTile"), Content = content, ToolTip = $"{title} — {hint}" };
        // Shortcut and alert cards alike navigate only through this tag.
        button.Click += (_, _) => _navigate(tag);
        return button;
    }

    private void OpenReports_Click(object sender, RoutedEventArgs e) => _navigate("reports");

    /// <summary>
    /// Repassa o scroll do mouse para a página inteira mesmo quando o cursor está
    /// sobre os cards do painel embutido (que se estica para mostrar tudo).
    /// </summary>
    private void Scroller_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // A positive Delta means the wheel rolled up, so the offset decreases; one standard notch
        // of 120 moves 40 units. Handled stops inner controls from scrolling as well.
        Scroller.ScrollToVerticalOffset(Scroller.VerticalOffset - e.Delta / 3.0);
        e.Handled = true;
    }

    /// <summary>
    /// Salva uma cópia consistente do banco em lugar que o usuário escolher.
    /// Usa VACUUM INTO, que copia do motor de forma segura mesmo com o app aberto.
    /// </summary>
    private void BackupButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Checks the local database file before showing the dialog, so no empty backup file is
            // created.
            if (!File.Exists(AppPaths.DatabasePath))
            {
                ShowBackup("Banco ainda não existe.", success: false);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Salvar backup do PDV",
                FileName = $"pdv-backup-{DateTime.Now:yyyyMMdd-HHmmss}.db",
                Filter = "Banco SQLite (*.db)|*.db|Todos (*.*)|*.*",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };
            // ShowDialog returns bool?; cancelling gives false and closing gives null, both leave
            // without a message.
            if (dialog.ShowDialog() != true) return;

            // VACUUM INTO refuses a target file that already exists with content, so a file the
            // user chose to overwrite is removed first.
            if (File.Exists(dialog.FileName)) File.Delete(dialog.FileName);

            using (var connection = new SqliteConnection($"Data Source={AppPaths.DatabasePath}"))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = "VACUUM INTO $file";
                // The path goes in as a parameter, so quotes or other characters in the file name
                // cannot break the statement.
                command.Parameters.AddWithValue("$file", dialog.FileName);
                command.ExecuteNonQuery();
            }

            // Closes pooled connections so the database file is not left held by idle handles from
            // this copy.
            SqliteConnection.ClearAllPools();
            ShowBackup($"Backup salvo em {dialog.FileName}", success: true);

            // Revela o arquivo no Explorer: é o que a pessoa leva ao pendrive/cloud.
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{dialog.FileName}\"");
        }
        catch (Exception ex)
        {
            // Any step can land here, including Explorer failing after a finished copy, in which
            // case this failure text replaces the success message.
            ShowBackup($"Falha no backup: {ex.Message}", success: false);
        }
    }

    /// <summary>
    /// A single text block is reused; each call overwrites the previous message and its colour.
    /// </summary>
    private void ShowBackup(string message, bool success)
    {
        BackupMessageText.Text = message;
        BackupMessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        BackupMessageText.Visibility = Visibility.Visible;
    }
}
