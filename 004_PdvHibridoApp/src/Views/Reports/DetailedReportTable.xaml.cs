/*
 * Displays a report as a searchable, sortable, paged table with totals, export and preview.
 * ShowData resets state, wraps each row once into `_all` and rebuilds the grid columns.
 * ApplyFilter then searches and sorts `_all` into `_filtered`, RenderPage shows one slice of
 * `_filtered`, and RenderTotals sums over all of it. Header clicks, the search box and the pager
 * feed back into ApplyFilter or RenderPage through the shared `_filtered`, `_page` and `_pageSize`
 * fields. Export and preview read `_filtered`, so they reflect the current search and sort across
 * every page.
 */
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using MaterialDesignThemes.Wpf;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.App.Views.Reports;

/// <summary>Paged, sortable and searchable report table with totals and export.</summary>
public partial class DetailedReportTable : System.Windows.Controls.UserControl
{
    /// <summary>Raised when a row is selected (single click).</summary>
    public event EventHandler<ReportRowView>? RowSelected;

    /// <summary>Raised when double-clicking a row — opens the representative screen.</summary>
    public event EventHandler<ReportRowView>? RowActivated;

    /// <summary>
    /// `_data` holds the current report's columns, title and metrics; `_all` is every row wrapped
    /// by ShowData, and `_filtered` is the searched and sorted subset that paging, totals, export
    /// and preview read.
    /// </summary>
    private ReportTableData _data = ReportTableData.Empty;
    private List<ReportRowView> _all = new();
    private List<ReportRowView> _filtered = new();
    /// <summary>
    /// -1 means unsorted, so ApplyFilter keeps the rows in their original order.
    /// </summary>
    private int _sortColumn = -1;
    private bool _sortDescending;
    private int _page;
    private int _pageSize = 25;
    /// <summary>
    /// Set only by ShowMessage; it lets the empty panel appear whatever the title is.
    /// </summary>
    private bool _messageMode;

    public DetailedReportTable()
    {
        InitializeComponent();
        ShowData(ReportTableData.Empty); // empty state until someone calls ShowData
        Table.SelectionChanged += (_, _) =>
        {
            // When the selection is cleared, for example by ClearSelection or by a new page
            // replacing ItemsSource, SelectedItem is not a row and nothing is raised.
            if (Table.SelectedItem is ReportRowView row) RowSelected?.Invoke(this, row);
        };
        Table.MouseDoubleClick += (_, e) =>
        {
            // Only open when a row has been hit — double-clicking the header also lands on
            // the ListView and must not open the screen.
            var clickedRow = System.Windows.Controls.ItemsControl.ContainerFromElement(Table, e.OriginalSource as DependencyObject);
            // ContainerFromElement walks up from the clicked element to its ListViewItem; a
            // selected row is also required, which the first click of the double-click normally
            // provides.
            if (clickedRow is System.Windows.Controls.ListViewItem && Table.SelectedItem is ReportRowView row) RowActivated?.Invoke(this, row);
        };
    }

    /// <summary>Clears the row selection — used after the target screen closes.</summary>
    public void ClearSelection() => Table.SelectedItem = null;

    /// <summary>Raised by the empty state's "Limpar filtros" button.</summary>
    public event EventHandler? ClearFiltersRequested;

    /// <summary>Toggles the loading overlay.</summary>
    public bool IsLoading { set => LoadingOverlay.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }

    /// <summary>Shows a text message instead of the table (not found, error, ...).</summary>
    public void ShowMessage(string title, string text)
    {
        // The reset goes through ShowData first because ShowData overwrites EmptyTitle and
        // EmptyText with the default no-results wording.
        ShowData(ReportTableData.Empty);
        _messageMode = true;
        EmptyTitle.Text = title;
        EmptyText.Text = text;
        ClearFiltersButton.Visibility = Visibility.Collapsed;
        EmptyIcon.Kind = PackIconKind.InformationOutline;
        // ShowData already rendered with `_messageMode` false, so rendering again is what lets the
        // empty panel show the message.
        RenderPage();
    }

    /// <summary>
    /// Sort and page are reset, but the search text is kept, so ApplyFilter applies the previous
    /// search to the new rows.
    /// </summary>
    public void ShowData(ReportTableData data)
    {
        _data = data;
        _messageMode = false;
        _sortColumn = -1;
        _sortDescending = false;
        _page = 0;
        _all = data.Rows.Select(r => new ReportRowView(r, data.Columns)).ToList();
        TitleText.Text = data.Title;
        MetricsList.ItemsSource = data.Metrics;
        MetricsList.Visibility = data.Metrics.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyTitle.Text = "Nenhum resultado encontrado";
        EmptyText.Text = "Não há registros para o período e os filtros selecionados.";
        EmptyIcon.Kind = PackIconKind.FileSearchOutline;
        ClearFiltersButton.Visibility = Visibility.Visible;
        // Columns are rebuilt before filtering so the headers and cell bindings match the new
        // column count.
        BuildColumns();
        ApplyFilter();
    }

    /// <summary>
    /// Each header stores its column index in Tag for Header_Click, and each cell binds to Cells[i]
    /// by position, so a row view's cells must follow the order of `_data.Columns`.
    /// </summary>
    private void BuildColumns()
    {
        // Columns use proportional weights and fit the panel width.
        ReportGrid.Columns.Clear();
        for (int i = 0; i < _data.Columns.Count; i++)
        {
            var column = _data.Columns[i];
            var header = new System.Windows.Controls.GridViewColumnHeader
            {
                Content = column.Header,
                Tag = i,
                Cursor = Cursors.Hand,
                HorizontalContentAlignment = column.IsNumeric ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                ToolTip = "Clique para ordenar",
            };
            header.Click += Header_Click;

            var factory = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            factory.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding($"Cells[{i}]"));
            factory.SetValue(System.Windows.Controls.TextBlock.TextAlignmentProperty, column.IsNumeric ? TextAlignment.Right : TextAlignment.Left);
            factory.SetValue(System.Windows.Controls.TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            factory.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0));
            if (column.Kind == ColumnKind.Money)
            {
                factory.SetValue(System.Windows.Controls.TextBlock.FontFamilyProperty, new System.Windows.Media.FontFamily("Segoe UI"));
            }

            ReportGrid.Columns.Add(new System.Windows.Controls.GridViewColumn
            {
                Header = header,
                CellTemplate = new DataTemplate { VisualTree = factory },
            });
        }
        // This is the first width pass; Table_SizeChanged repeats it whenever the table resizes.
        ResizeColumns();
    }

    /// <summary>Distributes the usable width by the column weights (adaptive but proportional).</summary>
    private void ResizeColumns()
    {
        // Resizing is skipped while the grid's columns and the data's columns differ in count.
        if (ReportGrid.Columns.Count == 0 || _data.Columns.Count != ReportGrid.Columns.Count) return;
        // Minus the vertical scrollbar and paddings.
        double usable = Math.Max(Table.ActualWidth - SystemParameters.VerticalScrollBarWidth - 28, _data.Columns.Count * 70.0);
        double totalWeight = _data.Columns.Sum(c => c.Weight);
        for (int i = 0; i < ReportGrid.Columns.Count; i++)
        {
            ReportGrid.Columns[i].Width = Math.Max(70, Math.Floor(usable * _data.Columns[i].Weight / totalWeight));
        }
    }

    private void Table_SizeChanged(object sender, SizeChangedEventArgs e) => ResizeColumns();

    private void Header_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.GridViewColumnHeader header || header.Tag is not int column) return;
        // A second click on the same column only flips the direction.
        if (_sortColumn == column)
        {
            _sortDescending = !_sortDescending;
        }
        else
        {
            _sortColumn = column;
            _sortDescending = _data.Columns[column].IsNumeric; // numeric columns start in descending order
        }
        // Every header is rewritten from `_data`'s header text, so only the sorted column carries
        // an arrow and arrows never pile up.
        for (int i = 0; i < ReportGrid.Columns.Count; i++)
        {
            if (ReportGrid.Columns[i].Header is System.Windows.Controls.GridViewColumnHeader h)
            {
                h.Content = i == _sortColumn
                    ? _data.Columns[i].Header + (_sortDescending ? "  ▼" : "  ▲")
                    : _data.Columns[i].Header;
            }
        }
        // ApplyFilter also returns to page 0, because keepPage defaults to false.
        ApplyFilter();
    }

    private void ApplyFilter(bool keepPage = false)
    {
        var term = SearchBox.Text.Trim();
        IEnumerable<ReportRowView> view = _all;
        if (term.Length > 0)
        {
            // A row matches when any of its cells contains the term according to
            // ReportFormat.ContainsText; an empty or all-blank term skips filtering.
            view = view.Where(r => r.Cells.Any(c => ReportFormat.ContainsText(c, term)));
        }
        if (_sortColumn >= 0)
        {
            int column = _sortColumn;
            var comparer = Comparer<object?>.Create((a, b) => ReportFormat.CompareValues(a, b));
            view = _sortDescending
                ? view.OrderByDescending(r => r.Values.ElementAtOrDefault(column), comparer)
                : view.OrderBy(r => r.Values.ElementAtOrDefault(column), comparer);
        }
        // The list is materialized once, so paging, totals and export all see the same rows.
        _filtered = view.ToList();
        if (!keepPage) _page = 0;
        ClearSearchButton.Visibility = term.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        RenderPage();
        RenderTotals();
    }

    private void RenderPage()
    {
        // Example: 60 rows at 25 per page give ceil(2.4) = 3 pages; 0 rows still give 1 page, so
        // the text reads "Página 1 de 1".
        int pageCount = Math.Max(1, (int)Math.Ceiling(_filtered.Count / (double)_pageSize));
        // Clamping repairs `_page` after the filter shrinks the list, the page size changes or
        // Prev/Next move past an end.
        _page = Math.Clamp(_page, 0, pageCount - 1);
        Table.ItemsSource = _filtered.Skip(_page * _pageSize).Take(_pageSize).ToList();

        bool empty = _filtered.Count == 0;
        // With no rows, the empty panel appears only for a titled report or in message mode;
        // otherwise the area stays blank.
        EmptyState.Visibility = empty && (!string.IsNullOrEmpty(_data.Title) || _messageMode) ? Visibility.Visible : Visibility.Collapsed;
        // Hidden, unlike Collapsed, keeps the table's layout slot and size.
        Table.Visibility = empty ? Visibility.Hidden : Visibility.Visible;
        Pager.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        ExportButton.IsEnabled = !empty;

        // Example: page index 1 at size 25 with 60 rows shows 26–50, the last page shows 51–60,
        // and no rows show 0–0.
        int from = empty ? 0 : _page * _pageSize + 1;
        int to = Math.Min(_filtered.Count, (_page + 1) * _pageSize);
        RangeText.Text = $"Mostrando {from}–{to} de {_filtered.Count:N0}";
        PageText.Text = $"Página {_page + 1} de {pageCount}";
        PrevButton.IsEnabled = _page > 0;
        NextButton.IsEnabled = _page < pageCount - 1;
        CountText.Text = _all.Count == _filtered.Count ? $"{_all.Count:N0} registro(s)" : $"{_filtered.Count:N0} de {_all.Count:N0} registro(s)";
        CountText.Visibility = string.IsNullOrEmpty(_data.Title) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Shows the sum of each column flagged for totals over the matching view.</summary>
    private void RenderTotals()
    {
        // Totals cover `_filtered`, not just the visible page, and treat a missing value as 0.
        // Example: values 10.5, null and 4 sum to 14.5, which the column's Format then renders.
        var totals = _data.Columns
            .Select((c, i) => (Column: c, Index: i))
            .Where(x => x.Column.Total)
            .Select(x => new ReportMetric(
                "Total " + x.Column.Header.ToLowerInvariant() + ":",
                x.Column.Format(_filtered.Sum(r => Convert.ToDecimal(r.Values.ElementAtOrDefault(x.Index) ?? 0.0m, ReportFormat.Culture)))))
            .ToList();
        TotalsList.ItemsSource = totals;
        // Totals stay hidden when nothing matches, even if some columns are flagged for totals.
        TotalsList.Visibility = totals.Count > 0 && _filtered.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => ApplyFilter();
    /// <summary>
    /// Clearing the box raises TextChanged, which reruns ApplyFilter.
    /// </summary>
    private void ClearSearch_Click(object sender, RoutedEventArgs e) => SearchBox.Clear();
    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        SearchBox.Clear();
        // The search is cleared before the owner is told to reset its own filters.
        ClearFiltersRequested?.Invoke(this, EventArgs.Empty);
    }

    private void PageSizeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Only a ComboBoxItem whose content parses as an integer changes the size; any other
        // selection is ignored.
        if (PageSizeCombo.SelectedItem is System.Windows.Controls.ComboBoxItem { Content: string text } && int.TryParse(text, out int size))
        {
            _pageSize = size;
            // Before the control is loaded, only the size is stored.
            if (IsLoaded)
            {
                _page = 0;
                RenderPage();
            }
        }
    }

    /// <summary>
    /// RenderPage clamps any step past either end, and it also disables the buttons there.
    /// </summary>
    private void PrevButton_Click(object sender, RoutedEventArgs e) { _page--; RenderPage(); }
    private void NextButton_Click(object sender, RoutedEventArgs e) { _page++; RenderPage(); }

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        ExportMenu.PlacementTarget = ExportButton;
        ExportMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        ExportMenu.IsOpen = true;
    }

    /// <summary>
    /// The export gets `_filtered`, i.e. every page with the search and sort applied.
    /// </summary>
    private void ExportCsv_Click(object sender, RoutedEventArgs e) =>
        Export("CSV (separado por ponto e vírgula)|*.csv", ".csv", path => ReportExporter.WriteCsv(path, _data, _filtered));

    private void ExportXlsx_Click(object sender, RoutedEventArgs e) =>
        Export("Planilha do Excel|*.xlsx", ".xlsx", path => ReportExporter.WriteXlsx(path, _data, _filtered));

    /// <summary>
    /// The PDF entry opens the same preview as the preview button.
    /// </summary>
    private void ExportPdf_Click(object sender, RoutedEventArgs e) => ShowPreview();

    private void PreviewButton_Click(object sender, RoutedEventArgs e) => ShowPreview();

    /// <summary>Opens a preview of the current view for review/print.</summary>
    private void ShowPreview()
    {
        try
        {
            // Preview failures are caught and shown as a warning instead of propagating from the
            // click.
            ReportExporter.Preview(this, _data, _filtered, _data.Metrics);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Não foi possível abrir a visualização: " + ex.Message, "Relatórios", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Export(string filter, string extension, Action<string> write)
    {
        var dialog = new SaveFileDialog
        {
            Filter = filter,
            DefaultExt = extension,
            FileName = SafeFileName($"{_data.Title} {DateTime.Now:yyyy-MM-dd}") + extension,
        };
        // ShowDialog returns false or null on cancel; only true continues.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            // The offer to open the file appears only if writing did not throw; a failure in
            // Process.Start is caught by the general handler below.
            write(dialog.FileName);
            if (MessageBox.Show(Window.GetWindow(this), "Arquivo exportado. Deseja abrir agora?", "Relatórios",
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                // UseShellExecute opens the file with the program associated with its extension.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
        }
        catch (IOException ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Não foi possível salvar (o arquivo está aberto em outro programa?).\n" + ex.Message, "Relatórios", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Não foi possível exportar: " + ex.Message, "Relatórios", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Each invalid file-name character becomes '-'; for example, "Vendas/Loja" becomes
    /// "Vendas-Loja".
    /// </summary>
    private static string SafeFileName(string name) =>
        new(name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '-' : ch).ToArray());
}
