using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace PdvHibrido.App.Dialogs;

/// <summary>
/// Moldura reaproveitada pelos formulários de cadastro da desktop: dá ao conteúdo
/// cabeçalho arrastável, botão de fechar e scroll automático caso o formulário seja
/// maior que a tela do cliente.
/// </summary>
public partial class EntityFormWindow : Window
{
    private const double ShadowSize = 18;

    /// <summary>Margem do DropShadow da .xaml.</summary>
    public static Thickness ShadowMargin { get; } = new(ShadowSize);

    public EntityFormWindow(string title, FrameworkElement body, double width = 560, double height = 620)
    {
        InitializeComponent();

        Title = title;
        TitleText.Text = title;

        // A janela carrega a sombra (Border + DropShadowEffect na .xaml): o tamanho
        // pedido ganha a margem da sombra de cada lado, sem passar da área de trabalho.
        var work = SystemParameters.WorkArea;
        MaxWidth = work.Width - 16;
        MaxHeight = work.Height - 16;
        // Example: width 560 plus 18 on each side gives 596, capped at the work area minus 16.
        Width = Math.Min(width + ShadowMargin.Left + ShadowMargin.Right, MaxWidth);
        Height = Math.Min(height + ShadowMargin.Top + ShadowMargin.Bottom, MaxHeight);
        // Never larger than Height, because MinHeight above Height would make WPF grow the window
        // past the capped size.
        MinHeight = Math.Min(280, Height);

        BodyHost.Content = body;
        body.Loaded += (_, _) =>
        {
            // O formulário que já traz o próprio título não o repete abaixo do cabeçalho.
            HideDuplicatedTitle(body, title);
            // Deferred to ContextIdle so bindings and layout settle first, leaving the fields
            // visible and enabled when focus is placed.
            Dispatcher.BeginInvoke(() => Input.KeyNav.FocusFirstInput(body), DispatcherPriority.ContextIdle);
        };
    }

    /// <summary>
    /// Esconde o primeiro <see cref="TextBlock"/> do miolo quando ele simplesmente
    /// repete o mesmo texto do título da janela.
    /// </summary>
    private static bool HideDuplicatedTitle(DependencyObject root, string title)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is TextBlock tb)
            {
                // Only the first TextBlock is checked. It returns true whether or not it matched,
                // which stops the whole search.
                if (string.Equals(tb.Text?.Trim(), title.Trim(), StringComparison.OrdinalIgnoreCase))
                    tb.Visibility = Visibility.Collapsed;
                return true;
            }
            // Já entramos na área dos campos sem ter achado um título duplicado —
            // não compensa continuar descendo pela página inteira.
            if (child is TextBox or ComboBox or Button
                || HideDuplicatedTitle(child, title))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Abre o formulário como modal: aplica Owner automaticamente a partir de um controle
    /// já existente dentro da interface (o código de cada tela só passa qualquer FrameworkElement).
    /// </summary>
    public static bool? ShowFor(DependencyObject ownerSource, string title, FrameworkElement body, double width = 560, double height = 620)
    {
        var owner = Window.GetWindow(ownerSource);
        var window = new EntityFormWindow(title, body, width, height);
        if (owner is not null)
            window.Owner = owner;
        return window.ShowDialog();
    }

    /// <summary>Fecha o formulário aberto como salvo (true).</summary>
    public void MarkSaved() => DialogResult = true;

    private bool _savedOnClose;
    /// <summary>Faz o botão de fechar devolver true, para quando algo já foi salvo sem fechar a janela.</summary>
    public void MarkSavedOnClose() => _savedOnClose = true;

    /// <summary>
    /// Closing gives false unless MarkSavedOnClose ran. Setting DialogResult on a modal window also
    /// closes it.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e) => DialogResult = _savedOnClose;

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
