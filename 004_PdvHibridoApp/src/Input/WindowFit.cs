using System;
using System.Windows;

namespace PdvHibrido.App.Input;

/// <summary>
/// Mantém toda janela da aplicação dentro da área de trabalho: ao carregar, uma janela maior
/// que a tela é reduzida e uma janela fora dela é trazida de volta.
/// </summary>
public static class WindowFit
{
    private static bool _registered;

    public static void Register()
    {
        if (_registered) return;
        _registered = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded));
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Window window || window.WindowState != WindowState.Normal) return;
        var work = SystemParameters.WorkArea;
        if (window.ActualWidth > work.Width) window.Width = work.Width;
        if (window.ActualHeight > work.Height) window.Height = work.Height;
        window.Left = Math.Max(work.Left, Math.Min(window.Left, work.Right - Math.Min(window.ActualWidth, work.Width)));
        window.Top = Math.Max(work.Top, Math.Min(window.Top, work.Bottom - Math.Min(window.ActualHeight, work.Height)));
    }
}
