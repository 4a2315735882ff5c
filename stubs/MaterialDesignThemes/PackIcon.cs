// Stand-in for the MaterialDesignThemes theme library (not served by any registry here):
// only the members the app uses, in their plainest form.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
[assembly: XmlnsPrefix("http://materialdesigninxaml.net/winfx/xaml/themes", "materialDesign")]

namespace MaterialDesignThemes.Wpf;

/// <summary>An icon placeholder: keeps its Kind and size and draws a plain outlined square in its Foreground.</summary>
public class PackIcon : Control
{
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new FrameworkPropertyMetadata(default(PackIconKind), FrameworkPropertyMetadataOptions.AffectsRender));

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public PackIcon()
    {
        Width = 16;
        Height = 16;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 2)
        {
            return;
        }
        drawingContext.DrawRectangle(null, new Pen(Foreground, 1), new Rect(1, 1, size - 2, size - 2));
    }
}

/// <summary>The icon names the app uses.</summary>
public enum PackIconKind
{
    AlertCircle, BankMinus, BankPlus, BarcodeScan, CalendarBlankOutline, CalendarClock, CashCheck, CashPlus,
    CashRegister, ChartBoxOutline, ChartLine, CheckCircle, ChevronLeft, ChevronRight, ClipboardCheckOutline,
    ClipboardListOutline, ClipboardTextOutline, ClockOutline, Close, CreditCardOff, CreditCardOutline,
    CreditCardWireless, FilePlus, FileSearchOutline, InformationOutline, Magnify, Minus, NotebookOutline,
    PackageDown, PackageVariant, PackageVariantClosed, PauseCircle, Pencil, PercentOutline, PlayCircle, Plus,
    Printer, Refresh, TrendingDown, TrendingUp, Warehouse,
}

/// <summary>The attached placeholder text of a field, shown as its tooltip.</summary>
public static class HintAssist
{
    public static readonly DependencyProperty HintProperty =
        DependencyProperty.RegisterAttached("Hint", typeof(object), typeof(HintAssist),
            new FrameworkPropertyMetadata(null, (d, e) => { if (d is FrameworkElement element) element.ToolTip = e.NewValue; }));

    public static object? GetHint(DependencyObject element) => element.GetValue(HintProperty);

    public static void SetHint(DependencyObject element, object? value) => element.SetValue(HintProperty, value);
}
