/*
 * Lets a screen report on one of its list views: the button opens a menu to preview the report or
 * save it as .xlsx or .csv, and Ctrl+P on the enclosing screen opens the preview. On load, the
 * control walks up the visual tree to the enclosing screen and subscribes to its PreviewKeyDown,
 * then detaches on unload. Every action starts with BuildReport, which chooses the list, stops
 * with a message if there is no list or it is empty, and gathers the title and filter text for
 * ListReport.Build. Preview and export then hand that result to ReportExporter, and failures are
 * shown as information messages instead of being rethrown.
 */
using Microsoft.Win32;
using PdvHibrido.Core.Entities;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace PdvHibrido.App.Views.Reports;

/// <summary>
/// Botão de Relatório de uma lista pronta:
/// monta o relatório (no lugar do "Fazer Relatório" do xBase) e oferece pré-visualizar,
/// Excel (.xlsx) ou CSV — no formato do Modelo EXCEL: título dentro da planilha, data/hora,
/// filtros aplicados, cabeçalho pintado, zebra e linha de total. Atalho: Ctrl+P.
/// </summary>
public partial class ListReportButton : UserControl
{
    public static readonly DependencyProperty TargetProperty = DependencyProperty.Register(
        nameof(Target), typeof(ListView), typeof(ListReportButton));

    public static readonly DependencyProperty ReportTitleProperty = DependencyProperty.Register(
        nameof(ReportTitle), typeof(string), typeof(ListReportButton), new PropertyMetadata("Relatório"));

    /// <summary>
    /// Each change of Caption is copied straight into CaptionText, so the label follows the
    /// property without a binding.
    /// </summary>
    public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register(
        nameof(Caption), typeof(string), typeof(ListReportButton),
        new PropertyMetadata("Relatório", (d, e) => ((ListReportButton)d).CaptionText.Text = (string)e.NewValue));

    /// <summary>
    /// The screen found at load time keeps the shortcut handler, so unloading can detach that same
    /// handler, and BuildReport reuses it.
    /// </summary>
    private UserControl? _screen;

    public ListReportButton()
    {
        InitializeComponent();
        // The hookup waits for Loaded because before then the control has no parents in the visual
        // tree to search.
        Loaded += (_, _) => HookShortcut();
        Unloaded += (_, _) => UnhookShortcut();
    }

    /// <summary>Lista da tela a relatar (ou a visível da área ativa).</summary>
    public ListView? Target
    {
        get => (ListView?)GetValue(TargetProperty);
        set => SetValue(TargetProperty, value);
    }

    /// <summary>Título do relatório (aparece dentro da planilha).</summary>
    public string ReportTitle
    {
        get => (string)GetValue(ReportTitleProperty);
        set => SetValue(ReportTitleProperty, value);
    }

    public string Caption
    {
        get => (string)GetValue(CaptionProperty);
        set => SetValue(CaptionProperty, value);
    }

    /// <summary>Filtro extra informado pelo operador (busca livre), anotado no cabeçalho.</summary>
    public Func<string?>? ExtraFilter { get; set; }

    // ------------------------------------------------------------------ atalho

    private void HookShortcut()
    {
        _screen = FindScreen();
        if (_screen is not null)
        {
            _screen.PreviewKeyDown += Screen_PreviewKeyDown;
        }
    }

    private void UnhookShortcut()
    {
        if (_screen is not null)
        {
            _screen.PreviewKeyDown -= Screen_PreviewKeyDown;
        }
    }

    private void Screen_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl must be the only modifier, so Ctrl+Shift+P does not match, and a hidden or disabled
        // report button on the same screen stays silent; marking the key handled keeps it from the
        // focused control.
        if (e.Key == Key.P && Keyboard.Modifiers == ModifierKeys.Control && IsVisible && IsEnabled)
        {
            e.Handled = true;
            Preview();
        }
    }

    /// <summary>
    /// Returns the nearest UserControl ancestor whose namespace ends in ".Views" or ".Views.Forms".
    /// If none matches, it returns the outermost UserControl passed, because fallback is
    /// overwritten at each step up, or null if there is none.
    /// </summary>
    private UserControl? FindScreen()
    {
        DependencyObject? node = VisualTreeHelper.GetParent(this);
        UserControl? fallback = null;
        while (node is not null)
        {
            if (node is UserControl uc)
            {
                fallback = uc;
                if ((uc.GetType().Namespace?.EndsWith(".Views", StringComparison.Ordinal) ?? false) ||
                    (uc.GetType().Namespace?.EndsWith(".Views.Forms", StringComparison.Ordinal) ?? false))
                {
                    return uc;
                }
            }
            node = VisualTreeHelper.GetParent(node);
        }
        return fallback;
    }

    // -------------------------------------------------------------- ações UI

    private void MainButton_Click(object sender, RoutedEventArgs e)
    {
        Menu.PlacementTarget = MainButton;
        Menu.Placement = PlacementMode.Bottom;
        Menu.IsOpen = true;
    }

    private void Preview_Click(object sender, RoutedEventArgs e) => Preview();

    private void Excel_Click(object sender, RoutedEventArgs e) => Export(
        "Planilha do Excel|*.xlsx", ".xlsx",
        (path, data, rows) => ReportExporter.WriteXlsx(path, data, rows));

    private void Csv_Click(object sender, RoutedEventArgs e) => Export(
        "CSV (separado por ponto e vírgula)|*.csv", ".csv",
        (path, data, rows) => ReportExporter.WriteCsv(path, data, rows));

    // ---------------------------------------------------------------- motor

    /// <summary>Monta o relatório lendo o estado vivo da lista (ordem, colunas e zebra da tela).</summary>
    private (ReportTableData Data, IReadOnlyList<ReportRowView> Rows)? BuildReport()
    {
        // If no screen was found at load, the search runs again, since the tree may be complete by
        // now.
        UserControl? screen = _screen ?? FindScreen();

        // Precedence is Target when it is visible, then the visible list found on the screen, then
        // Target even if hidden. For example, if Target sits on a collapsed tab and another list
        // is showing, the showing list is reported.
        ListView? list = Target is { IsVisible: true }
            ? Target
            : (screen is null ? null : ListReport.FindVisibleList(screen)) ?? Target;

        if (list is null)
        {
            Warn("Não há lista nesta tela para gerar o relatório.");
            return null;
        }

        if (list.Items.Count == 0)
        {
            Warn("A lista está vazia. Ajuste os filtros e tente de novo.");
            return null;
        }

        string title = ListReport.GetTitle(list) ?? ReportTitle;
        // Without a screen, the list itself is the root used to describe the active filters.
        string filters = ListReport.DescribeFilters(screen ?? (DependencyObject)list, list.Items.Count);
        string? extra = ExtraFilter?.Invoke();
        if (!string.IsNullOrEmpty(extra))
        {
            // The operator's free-text search goes in front of the other filters, separated by a
            // middle dot.
            filters = $"{extra}  ·  {filters}";
        }

        return ListReport.Build(list, title, filters);
    }

    private void Preview()
    {
        try
        {
            var report = BuildReport();
            if (report is not null)
            {
                ReportExporter.Preview(this, report.Value.Data, report.Value.Rows, report.Value.Data.Metrics);
            }
        }
        catch (Exception ex)
        {
            Warn($"Não foi possível montar o relatório: {ex.Message}");
        }
    }

    /// <summary>
    /// The report is built before the save dialog, so a missing or empty list ends the action
    /// without asking for a file; the write delegate fixes the format.
    /// </summary>
    private void Export(string filter, string extension, Action<string, ReportTableData, IReadOnlyList<ReportRowView>> write)
    {
        (ReportTableData Data, IReadOnlyList<ReportRowView> Rows)? report;
        try
        {
            report = BuildReport();
        }
        catch (Exception ex)
        {
            Warn($"Não foi possível montar o relatório: {ex.Message}");
            return;
        }

        if (report is null)
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            Filter = filter,
            DefaultExt = extension,
            FileName = SafeFileName($"{report.Value.Data.Title} {DateTime.Now:yyyy-MM-dd}") + extension
        };

        // Both a cancelled dialog (false) and no result (null) end the export without writing.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        try
        {
            write(dialog.FileName, report.Value.Data, report.Value.Rows);

            if (MessageBox.Show(Window.GetWindow(this), "Arquivo exportado. Deseja abrir agora?", "Relatório",
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                // UseShellExecute opens the file in whichever program the system links to its
                // extension.
                Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
        }
        catch (IOException ex)
        {
            Warn($"Não foi possível salvar (o arquivo está aberto em outro programa?).\n{ex.Message}");
        }
        catch (Exception ex)
        {
            Warn($"Não foi possível exportar: {ex.Message}");
        }
    }

    private void Warn(string message) =>
        MessageBox.Show(Window.GetWindow(this), message, "Relatório", MessageBoxButton.OK, MessageBoxImage.Information);

    private static string SafeFileName(string name) =>
        string.Concat(name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '-' : ch));
}
