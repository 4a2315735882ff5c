/*
 * Code-behind for a KPI card: Title, Icon and SparkColor pass straight through to named XAML
 * elements, and Show fills the value, caption and sparkline, then styles the trend chip from the
 * KPI's percentage change. The chip brushes are static, built once by Freeze and shared by every
 * card.
 */
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using PdvHibrido.Core.Operations;

namespace PdvHibrido.App.Views.Reports;

public partial class KpiCard
{
    // Fundos/rótulos do pill em verde/vermelho/cinza. Congelados e compartilhados por todas as instâncias.
    private static readonly Brush UpBg = Freeze(Color.FromRgb(0xEB, 0xFB, 0xEE));
    private static readonly Brush UpFg = Freeze(Color.FromRgb(0x2F, 0x9E, 0x44));
    private static readonly Brush DownBg = Freeze(Color.FromRgb(0xFF, 0xF5, 0xF5));
    private static readonly Brush DownFg = Freeze(Color.FromRgb(0xE0, 0x31, 0x31));
    private static readonly Brush FlatBg = Freeze(Color.FromRgb(0xF1, 0xF3, 0xF5));
    private static readonly Brush FlatFg = Freeze(Color.FromRgb(0x6C, 0x75, 0x7D));

    public KpiCard() => InitializeComponent();

    public string Title { get => TitleText.Text; set => TitleText.Text = value; }
    public PackIconKind Icon { get => IconBox.Kind; set => IconBox.Kind = value; }
    /// <summary>Cor da linha do sparkline.</summary>
    public Color SparkColor { get => Spark.Stroke; set => Spark.Stroke = value; }

    /// <summary>
    /// Each call overwrites every displayed field, so a card can be refreshed in place; the tooltip
    /// is cleared when valueToolTip is null.
    /// </summary>
    public void Show(string value, KpiValue kpi, string caption = "vs. período anterior",
        string? valueToolTip = null)
    {
        ValueText.Text = value;
        ValueText.ToolTip = valueToolTip;
        CaptionText.Text = caption;
        Spark.Values = kpi.Trend;

        // Sem base de comparação (período anterior vazio): "novo" quando há dado, travessão quando não.
        if (kpi.ChangePercent is not { } change)
        {
            TrendChip.Background = FlatBg;
            TrendIcon.Kind = PackIconKind.Minus;
            TrendIcon.Foreground = TrendText.Foreground = FlatFg;
            TrendText.Text = kpi.Current > 0 ? "novo" : "—";
            return;
        }
        // Negative change leaves both flags false, which selects the down styling in the three-way
        // choices below.
        var up = change > 0;
        var flat = change == 0;
        TrendChip.Background = flat ? FlatBg : up ? UpBg : DownBg;
        TrendIcon.Kind = flat ? PackIconKind.Minus : up ? PackIconKind.TrendingUp : PackIconKind.TrendingDown;
        TrendIcon.Foreground = TrendText.Foreground = flat ? FlatFg : up ? UpFg : DownFg;
        // Only positive values get an explicit "+": 12.34 becomes "+12.3%", -5 becomes "-5%"
        // through the number's own sign, and 0 becomes "0%".
        TrendText.Text = (up ? "+" : string.Empty) + change.ToString("0.#", ReportFormat.Culture) + "%";
    }

    private static Brush Freeze(Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush cannot be modified, which lets one instance be shared across cards and
        // threads.
        brush.Freeze();
        return brush;
    }
}
