/*
 * Shows an audit history screen. The filter bar's choices (period, record type, user and action)
 * become a query to the audit service, the result is turned into a report table, and picking a row
 * opens a side drawer with that entry's details and field changes. The filters are built once, on
 * the first Loaded event. After that, LoadAsync runs on filter changes, on F5 and on the refresh
 * button. A version counter shared by all loads lets only the newest call update the table. Each
 * row carries its raw AuditLog as a hidden last value so the drawer can read it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PdvHibrido.App.Views.Reports;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Security;

namespace PdvHibrido.App.Views;

/// <summary>Log de alterações feitas nos registros.</summary>
public partial class AuditLogView : UserControl
{
    /// <summary>
    /// Caps the rows requested from the service. A result of this size or more is flagged as
    /// possibly truncated in the "Registros" metric.
    /// </summary>
    private const int Limit = 1000;
    private readonly IAuditService _audit;
    private readonly IUserAdminService _users;

    private ComboBox? _tableCombo;
    private ComboBox? _userCombo;
    private ComboBox? _actionCombo;
    /// <summary>
    /// Incremented at the start of every LoadAsync. A call whose captured number no longer matches
    /// discards its rows, its error and its loading-state change.
    /// </summary>
    private int _version;

    public AuditLogView(IAuditService audit, IUserAdminService users)
    {
        _audit = audit;
        _users = users;
        InitializeComponent();

        // Sets the initial period without raising Changed, so no load is attempted before the
        // combos exist.
        Filters.SelectPreset("7", notify: false);
        Filters.Changed += async (_, _) => await LoadAsync();
        Table.ClearFiltersRequested += (_, _) => Filters.Reset();
        Table.RowSelected += (_, row) => ShowDetails(row);

        // Escape only acts while the drawer is open. With the drawer closed, the key passes
        // through unhandled.
        PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.Escape && Drawer.Visibility == Visibility.Visible)
            {
                e.Handled = true;
                CloseDrawer();
            }
            else if (e.Key == Key.F5)
            {
                e.Handled = true;
                await LoadAsync();
            }
        };

        Loaded += async (_, _) =>
        {
            // Loaded can fire again when the control is re-attached. A non-null combo means the
            // filters already exist, so they are not added twice and no extra load runs.
            if (_tableCombo == null)
            {
                await BuildFiltersAsync();
                await LoadAsync();
            }
        };
    }

    private async Task BuildFiltersAsync()
    {
        var tableOptions = new[] { new KeyValuePair<object?, string>(null, "Todos os registros") }
            .Concat(AuditFormatter.Tables.OrderBy(t => t.Value).Select(t => new KeyValuePair<object?, string>(t.Key, t.Value)));
        _tableCombo = Filters.AddCombo("Tipo de registro", tableOptions);

        // The null key stands for no user filter. If listing users fails, this is the only option
        // and history still loads for everyone.
        var userOptions = new List<KeyValuePair<object?, string>> { new(null, "Todos os usuários") };
        try
        {
            var users = await _users.ListAsync();
            userOptions.AddRange(users.OrderBy(u => u.Name).Select(u => new KeyValuePair<object?, string>(u.Id, u.Name)));
        }
        catch
        {
            // dicionário de usuários é opcional — o filtro libera o histórico sem ele
        }
        _userCombo = Filters.AddCombo("Usuário", userOptions);

        // The empty-string key means every action, because LoadAsync skips filtering on an empty
        // value. The other keys are compared against AuditLog.Action.
        _actionCombo = Filters.AddCombo("Ação", new Dictionary<object?, string>
        {
            [""] = "Todas as ações",
            ["Insert"] = "Inclusão",
            ["Update"] = "Alteração",
            ["Delete"] = "Exclusão"
        });
    }

    private async Task LoadAsync()
    {
        // Changes arriving before BuildFiltersAsync has created the combos are ignored.
        if (_tableCombo == null) return;
        var version = ++_version;
        CloseDrawer();
        Table.IsLoading = true;
        try
        {
            var from = new DateTimeOffset(Filters.From);
            // Makes the To day inclusive. A To at midnight becomes the last tick of that same day.
            var to = new DateTimeOffset(Filters.To.AddDays(1).AddTicks(-1));
            // A null key from the "all" entries casts to null, which leaves that criterion open.
            // The user value is read as int?.
            var logs = await _audit.QueryAsync(from, to, _tableCombo.SelectedValue as string, _userCombo?.SelectedValue as int?, Limit);
            if (version != _version) return;
            // Truncation is judged before the action filter narrows the rows in memory.
            var truncated = logs.Count >= Limit;

            // inclusões/alterações/exclusões: a ação "Delete" do banco compreende a
            // desativação lógica, exibida à parte como "SoftDelete"
            var action = _actionCombo?.SelectedValue as string;
            if (!string.IsNullOrEmpty(action))
                logs = logs.Where(l => action == "Delete" ? l.Action is "Delete" or "SoftDelete" : l.Action == action).ToList();

            Table.ShowData(Build(logs, truncated));
        }
        catch (Exception ex)
        {
            // A failure from an outdated load is dropped so it cannot cover a newer result.
            if (version == _version) Table.ShowMessage("Não foi possível carregar a auditoria", ex.Message);
        }
        finally
        {
            // Only the newest load turns the spinner off. An older call finishing first leaves it
            // on for the one still running.
            if (version == _version) Table.IsLoading = false;
        }
    }

    private ReportTableData Build(IReadOnlyList<AuditLog> logs, bool truncated)
    {
        // The period is always listed. Each combo adds its label only when its selection is past
        // the first "all" entry.
        var filters = new List<string> { "Período: " + Filters.Description };
        foreach (var combo in new[] { _tableCombo, _userCombo, _actionCombo })
            if (combo != null && combo.SelectedIndex > 0 && combo.SelectedItem is KeyValuePair<object?, string> kv)
                filters.Add(kv.Value);

        // Counts Delete and SoftDelete together, the same grouping the action filter uses.
        var deletions = logs.Count(l => l.Action is "Delete" or "SoftDelete");
        // Rows hold eight values for seven columns. The trailing AuditLog is what ShowDetails
        // reads. The user cell falls back to "#id" and then to "—".
        return new ReportTableData
        {
            Title = "Log de operações",
            FilterDescription = string.Join(" · ", filters),
            Columns =
            [
                new ReportColumn("Data/hora", ColumnKind.DateTime, 1.05),
                new ReportColumn("Usuário", ColumnKind.Text, 0.95),
                new ReportColumn("Ação", ColumnKind.Text, 0.8),
                new ReportColumn("Registro", ColumnKind.Text, 1.1),
                new ReportColumn("Identificação", ColumnKind.Text, 1.1),
                new ReportColumn("O que mudou", ColumnKind.Text, 3.0),
                new ReportColumn("Computador", ColumnKind.Text, 0.85)
            ],
            Rows = logs.Select(l => new object[]
            {
                l.OccurredAt, l.UserName ?? (l.UserId is int id ? $"#{id}" : "—"),
                AuditFormatter.ActionLabel(l.Action), AuditFormatter.TableLabel(l.TableName),
                AuditFormatter.Record(l), AuditFormatter.Summary(l, 4), l.MachineName, l
            }).ToList(),
            Metrics =
            [
                new ReportMetric("Registros", logs.Count.ToString("N0", ReportFormat.Culture),
                    truncated ? MetricTone.Warning : MetricTone.Neutral,
                    truncated ? $"Mostrando os {Limit} mais recentes. Reduza o período ou use os filtros." : null),
                new ReportMetric("Usuários", logs.Select(l => l.UserId).Distinct().Count().ToString("N0", ReportFormat.Culture)),
                new ReportMetric("Exclusões", deletions.ToString("N0", ReportFormat.Culture), deletions > 0 ? MetricTone.NegativeValue : MetricTone.Neutral)
            ]
        };
    }

    /// <summary>
    /// ShowOld and ShowNew tell the changes list which sides of a field to display.
    /// </summary>
    private sealed record ChangeRow(string Field, string OldText, string NewText, bool ShowOld, bool ShowNew);

    private void ShowDetails(ReportRowView row)
    {
        // A row without a trailing AuditLog leaves the drawer untouched.
        if (row.Values.LastOrDefault() is not AuditLog log) return;

        DetailTitle.Text = AuditFormatter.ActionLabel(log.Action) + " em " + AuditFormatter.TableLabel(log.TableName);
        DetailSubtitle.Text = AuditFormatter.Record(log);

        MetaGrid.Children.Clear();
        MetaGrid.RowDefinitions.Clear();
        AddMeta("Data/hora", log.OccurredAt.LocalDateTime.ToString("dd/MM/yyyy HH:mm:ss"));
        AddMeta("Usuário", log.UserName ?? "—");
        AddMeta("Computador", log.MachineName ?? "—");
        // Temporary ids are replaced by a text label instead of being shown raw.
        AddMeta("Id do registro", AuditFormatter.IsTemporaryId(log.EntityId) ? "gerado na inclusão" : log.EntityId ?? "—");

        var changes = AuditFormatter.Changes(log);
        // Old values show for Update, SoftDelete and Delete, and new values for everything except
        // Delete. An Insert therefore shows only new values and a Delete only old ones. With no
        // changes, one placeholder row hides both sides, so its null texts are never displayed.
        ChangesList.ItemsSource = changes.Count > 0
            ? changes.Select(c => new ChangeRow(c.Field, c.OldValue ?? "(vazio)", c.NewValue ?? "(vazio)", log.Action is "Update" or "SoftDelete" or "Delete", log.Action != "Delete")).ToList()
            : new[] { new ChangeRow("Sem alteração de dados relevantes", null!, null!, false, false) };

        Drawer.Visibility = Visibility.Visible;
    }

    private void AddMeta(string label, string value)
    {
        // ShowDetails clears the grid first. The current row count is then the index for this
        // label/value pair: the label goes in column 0 and the value in column 1.
        var row = MetaGrid.RowDefinitions.Count;
        MetaGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var labelText = new TextBlock { Text = label, FontSize = 12.5, Foreground = (System.Windows.Media.Brush)FindResource("TextMuted"), Margin = new Thickness(0, 2, 14, 2) };
        var valueText = new TextBlock { Text = value, FontSize = 12.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
        Grid.SetRow(labelText, row);
        Grid.SetRow(valueText, row);
        Grid.SetColumn(valueText, 1);
        MetaGrid.Children.Add(labelText);
        MetaGrid.Children.Add(valueText);
    }

    private void CloseDrawer()
    {
        Drawer.Visibility = Visibility.Collapsed;
        // Clears the selection together with hiding the drawer, so no row stays marked once
        // details are gone. LoadAsync relies on this before refreshing the data.
        Table.ClearSelection();
    }

    private void CloseDrawer_Click(object sender, RoutedEventArgs e) => CloseDrawer();
    /// <summary>
    /// Uses async void because it is an event handler. LoadAsync catches its own exceptions and
    /// reports them in the table.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await LoadAsync();
}
