using System.Windows;
using System.Windows.Controls;

namespace PdvHibrido.App.Views.Reports;

/// <summary>
/// Filter bar shared by the report screens: period chips, custom
/// day range, plus whatever context filters a report adds through
/// AddCombo.
/// </summary>
public partial class ReportFilters : UserControl
{
    public const string DefaultPreset = "30";

    private bool _updating;

    /// <summary>Fires on any filter change, period or context alike.</summary>
    public event EventHandler? Changed;

    public ReportFilters()
    {
        InitializeComponent();

        // Unique group per instance, so several reports open at once keep
        // independent chip selections instead of sharing one group.
        var group = $"period-{Guid.NewGuid():N}";
        foreach (var chip in Chips)
        {
            chip.GroupName = group;
        }

        SelectPreset(DefaultPreset, notify: false);
    }

    /// <summary>
    /// An empty picker counts as today, and the time part is always dropped.
    /// </summary>
    public DateTime From => (FromDateBox.SelectedDate ?? DateTime.Today).Date;
    public DateTime To => (ToDateBox.SelectedDate ?? DateTime.Today).Date;

    /// <summary>Human-readable period, as shown in titles and exports.</summary>
    public string Description =>
        From == To ? From.ToString("dd/MM/yyyy") : $"{From:dd/MM/yyyy} a {To:dd/MM/yyyy}";

    private IEnumerable<RadioButton> Chips => new[] { TodayChip, WeekChip, MonthChip, ThisMonthChip, LastMonthChip };

    /// <summary>
    /// Adds a context filter (supplier, type, user, ...). Empty key = all.
    /// </summary>
    public ComboBox AddCombo(string hint, IEnumerable<KeyValuePair<object, string>> options)
    {
        var combo = new ComboBox
        {
            Style = (Style)FindResource("CompactCombo"),
            DisplayMemberPath = "Value",
            SelectedValuePath = "Key",
            ItemsSource = options.ToList(),
            SelectedIndex = 0,
            Margin = new Thickness(0, 4, 12, 4)
        };
        MaterialDesignThemes.Wpf.HintAssist.SetHint(combo, hint);
        // Reset moves every combo back to its first option and raises one Changed at the end,
        // instead of one per combo.
        combo.SelectionChanged += (_, _) => { if (!_updating) Changed?.Invoke(this, EventArgs.Empty); };
        ContextPanel.Children.Add(combo);
        return combo;
    }

    /// <summary>Drops every context filter a previous report added.</summary>
    public void ClearContext() => ContextPanel.Children.Clear();

    /// <summary>
    /// Shows or hides the period selector.
    /// </summary>
    public bool PeriodVisible
    {
        // Hides only the chips and dates, so context filters stay visible.
        set => PresetGroup.Visibility = DatesPanel.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public bool HasContextFilters => ContextPanel.Children.Count > 0;

    /// <summary>Back to defaults: every context filter at "all", period 30 days.</summary>
    public void Reset()
    {
        _updating = true;
        foreach (var combo in ContextPanel.Children.OfType<ComboBox>())
        {
            combo.SelectedIndex = 0;
        }
        _updating = false;

        SelectPreset(DefaultPreset, notify: true);
    }

    /// <summary>
    /// Chips are a mutual-exclusion group, so re-selecting the already
    /// checked one raises no Checked event; apply it directly instead.
    /// </summary>
    public void SelectPreset(string preset, bool notify)
    {
        // Throws if no chip carries the given tag.
        var chip = Chips.First(c => (string?)c.Tag == preset);
        // A chip that is already checked raises no Checked event, so its dates would never be
        // reapplied without this branch.
        if (chip.IsChecked == true)
        {
            ApplyPreset(preset, notify);
        }
        else
        {
            // With notify false the flag stays set while Checked runs, so the preset applies its
            // dates silently; with notify true Checked raises Changed itself.
            _updating = !notify;
            chip.IsChecked = true;
            _updating = false;
        }
    }

    private void Preset_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: string preset })
        {
            ApplyPreset(preset, notify: !_updating);
        }
    }

    private void ApplyPreset(string preset, bool notify)
    {
        var today = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        var (from, to) = preset switch
        {
            "today" => (today, today),
            "7" => (today.AddDays(-6), today),
            "30" => (today.AddDays(-29), today),
            "month" => (monthStart, today),
            "lastmonth" => (monthStart.AddMonths(-1), monthStart.AddDays(-1)),
            _ => (today.AddDays(-29), today)
        };

        // Keeps the caller's flag rather than clearing it, because this runs inside Preset_Checked
        // while SelectPreset still holds it.
        var previous = _updating;
        _updating = true;
        FromDateBox.SelectedDate = from;
        ToDateBox.SelectedDate = to;
        _updating = previous;

        if (notify)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    private void Date_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Dates set by a preset or by the mirroring below must not count as a custom pick.
        if (_updating || FromDateBox.SelectedDate == null || ToDateBox.SelectedDate == null)
        {
            return;
        }

        // A custom day supersedes any preset; a reversed range mirrors.
        if (FromDateBox.SelectedDate > ToDateBox.SelectedDate)
        {
            _updating = true;
            // The box the user just edited wins, and the other box takes its date, so the range
            // becomes a single day.
            if (sender == FromDateBox) ToDateBox.SelectedDate = FromDateBox.SelectedDate;
            else FromDateBox.SelectedDate = ToDateBox.SelectedDate;
            _updating = false;
        }

        // Runs before Changed so no chip stays lit for a range it no longer matches.
        foreach (var chip in Chips)
        {
            chip.IsChecked = false;
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }
}
