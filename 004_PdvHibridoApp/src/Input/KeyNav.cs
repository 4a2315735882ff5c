using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace PdvHibrido.App.Input;

/// <summary>
/// Navegação por teclado para toda a aplicação, como qualquer ERP desktop de balcão:
/// ENTER percorre os campos na ordem em que aparecem; o botão padrão da área de
/// trabalho responde a CTRL+ENTER; itens de listagem respondem a ENTER como ao
/// DUPLO-CLIQUE do mouse; seta para baixo no campo de busca desce para a listagem e
/// seta para cima no primeiro item da listagem volta ao campo de busca.
/// </summary>
public static class KeyNav
{
    public static readonly DependencyProperty EnterMovesFocusProperty =
        DependencyProperty.RegisterAttached(
            "EnterMovesFocus", typeof(bool), typeof(KeyNav),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.Inherits));

    /// <summary>
    /// Campo para onde a seta para cima no primeiro item da listagem devolve o foco.
    /// Sem ele, vale o primeiro campo de texto editável da mesma tela.
    /// </summary>
    public static readonly DependencyProperty SearchTargetProperty =
        DependencyProperty.RegisterAttached(
            "SearchTarget", typeof(UIElement), typeof(KeyNav),
            new PropertyMetadata(null));

    // Interno do WPF, mas é o único jeito de saber se algo registrou handlers
    // de instância num elemento.
    private static readonly System.Reflection.PropertyInfo? HandlersStoreProperty =
        typeof(UIElement).GetProperty(
            "EventHandlersStore",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

    public static bool GetEnterMovesFocus(DependencyObject d) => (bool)d.GetValue(EnterMovesFocusProperty);
    public static void SetEnterMovesFocus(DependencyObject d, bool value) => d.SetValue(EnterMovesFocusProperty, value);

    public static UIElement? GetSearchTarget(DependencyObject d) => (UIElement?)d.GetValue(SearchTargetProperty);
    public static void SetSearchTarget(DependencyObject d, UIElement? value) => d.SetValue(SearchTargetProperty, value);

    /// <summary>Registra o helper uma única vez, para a aplicação inteira.</summary>
    public static void Register()
    {
        // handledEventsToo is needed because TextBox and other controls mark keys handled before
        // the window sees them. The e.Handled check below relies on still receiving them.
        EventManager.RegisterClassHandler(typeof(Window),
            UIElement.KeyDownEvent, new KeyEventHandler(Window_KeyDown), handledEventsToo: true);

        // Seta para cima no primeiro item volta à busca. No Preview, antes que o
        // ListView consuma a tecla.
        EventManager.RegisterClassHandler(typeof(ListView),
            UIElement.PreviewKeyDownEvent, new KeyEventHandler(ListView_PreviewKeyDown));
    }

    // ---------------------------------------------------------------- listagens

    /// <summary>
    /// Move a seleção da listagem com setas e PgUp/PgDn. Devolve <c>false</c> para
    /// outras teclas ou listagem vazia.
    /// </summary>
    public static bool MoveSelection(Selector list, Key key, int page = 10)
    {
        int count = list.Items.Count;
        if (count == 0) return false;

        int current = list.SelectedIndex;
        // int.MinValue marks an unsupported key. Up/Down from no selection (-1) lands on row 0;
        // PageUp at row 3 gives -7, which is clamped to 0.
        int target = key switch
        {
            Key.Up => current < 0 ? 0 : current - 1,
            Key.Down => current < 0 ? 0 : current + 1,
            Key.PageUp => current - page,
            Key.PageDown => current + page,
            _ => int.MinValue,
        };
        if (target == int.MinValue) return false;

        // Clamping keeps the selection in 0..count-1; PageDown at row 95 of 100 gives 105, which
        // becomes 99.
        list.SelectedIndex = Math.Clamp(target, 0, count - 1);
        (list as ListBox)?.ScrollIntoView(list.SelectedItem);
        return true;
    }

    /// <summary>
    /// Entrega o foco de teclado à listagem — a partir daí é a própria listagem que
    /// responde a setas, PgUp/PgDn, Home e End, sem reinventar nada.
    /// Devolve <c>false</c> quando ela está vazia ou invisível.
    /// </summary>
    public static bool FocusList(ListBox list)
    {
        if (list.Items.Count == 0 || !list.IsVisible) return false;
        // Select the first row when nothing is selected, so the focus call below has a row
        // container to land on.
        if (list.SelectedIndex < 0) list.SelectedIndex = 0;

        list.ScrollIntoView(list.SelectedItem);
        // O container do item selecionado só existe depois do layout — sem isto o foco
        // vai para a lista inteira e não para a linha, e a navegação por setas cai fora.
        list.UpdateLayout();
        if (list.ItemContainerGenerator.ContainerFromIndex(list.SelectedIndex) is ListBoxItem item)
            return item.Focus();
        return list.Focus();
    }

    /// <summary>
    /// Coloca o cursor no primeiro campo de digitação da tela, para começar a atender.
    /// Preserva o campo se o usuário já clicou ou tabulou antes.
    /// </summary>
    public static void FocusFirstInput(FrameworkElement root)
    {
        // Returns early if focus is already inside root, so a click or Tab before the deferred
        // call is not overwritten.
        if (root.IsKeyboardFocusWithin)
            return;

        var first = Inputs(root).FirstOrDefault();
        first?.Focus();
        if (first is TextBox tb)
            tb.SelectAll();
    }

    // ------------------------------------------------------------------ teclas

    private static void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not Window window
            || e.OriginalSource is not DependencyObject source)
            return;

        var modifiers = Keyboard.Modifiers;

        // A tecla já foi tratada por outro handler: só a seta para baixo num campo sem
        // handlers próprios ainda desce para a listagem.
        if (e.Handled)
        {
            // Only Down survives an already-handled key, and only on a field with no Preview
            // handlers of its own, so screens that consume Down keep that behaviour.
            if (e.Key == Key.Down && modifiers == ModifierKeys.None
                && source is UIElement ue
                && !HasHandlers(ue, UIElement.PreviewKeyDownEvent))
            {
                SearchToList(source);
            }
            return;
        }

        switch (e.Key)
        {
            case Key.Enter:
                // Ctrl+Enter só faz algo quando há de fato um botão padrão na área de
                // trabalho aberta — tela sem este recurso segue intacta.
                if (modifiers == ModifierKeys.Control)
                {
                    // Handled is set only when a default button actually ran, so Ctrl+Enter on a
                    // screen without one stays unhandled and keeps its usual routing.
                    e.Handled = InvokeDefaultButton(ScopeFor(window, source));
                    return;
                }
                if (modifiers != ModifierKeys.None)
                    return;

                // Sobre um resultado de seleção: Enter actua exactamente como o duplo-clique.
                e.Handled = OpenListItem(source) || MoveToNextField(window, source);
                return;

            case Key.Down when modifiers == ModifierKeys.None:
                // Do campo de busca, a seta para baixo desce para o primeiro resultado.
                if (source is UIElement element
                    && !HasHandlers(element, UIElement.PreviewKeyDownEvent))
                    e.Handled = SearchToList(source);
                return;
        }
    }

    /// <summary>
    /// Seta para cima no primeiro item da listagem devolve o foco ao campo de busca,
    /// com o cursor no fim do texto.
    /// </summary>
    private static void ListView_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Handled || e.Key != Key.Up || Keyboard.Modifiers != ModifierKeys.None
            || sender is not ListView list
            || list.SelectedIndex > 0
            || e.OriginalSource is not ListViewItem)
            return;

        // An explicit SearchTarget overrides the inferred search box. A hidden or disabled target
        // leaves Up to the ListView.
        var target = GetSearchTarget(list) ?? SearchBoxFor(list);
        if (target is null || !target.IsVisible || !target.IsEnabled)
            return;

        target.Focus();
        if (target is TextBox tb)
            tb.CaretIndex = tb.Text.Length;
        e.Handled = true;
    }

    /// <summary>
    /// ENTER sobre um item da listagem age exatamente como clique duplo do mouse,
    /// chamando o próprio evento do controle para reaproveitar a lógica já existente.
    /// </summary>
    private static bool OpenListItem(DependencyObject source)
    {
        // Enter acts only on lists whose screen wired a double-click handler; other lists return
        // false, so Enter falls through to field movement.
        if (source is not ListViewItem item
            || ItemsControl.ItemsControlFromItemContainer(item) is not ListView list
            || !HasHandlers(list, Control.MouseDoubleClickEvent)) // listagem comum — ENTER passa adiante sem efeito
            return false;

        // Select the row first, so a double-click handler that reads SelectedItem sees the row the
        // Enter was pressed on.
        list.SelectedItem = list.ItemContainerGenerator.ItemFromContainer(item);
        list.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
        {
            RoutedEvent = Control.MouseDoubleClickEvent,
            Source = item,
        });
        return true;
    }

    private static bool MoveToNextField(Window window, DependencyObject source)
    {
        if (!GetEnterMovesFocus(source) || !IsField(source) || HandlesKeysItself(source))
            return false;

        var scope = ScopeFor(window, source);
        var inputs = Inputs(scope).ToList();
        // Matches the field itself or a container holding it, such as a ComboBox whose inner
        // editable TextBox has focus. If not found, Enter is left alone.
        int index = inputs.FindIndex(x => ReferenceEquals(x, source) || x.IsAncestorOf(source));
        if (index < 0)
            return false;

        // The last field submits through the default button. Without one, focus goes to the next
        // tab stop, so Enter never dead-ends on the last field.
        if (index == inputs.Count - 1)
            return InvokeDefaultButton(scope) || ((UIElement)source).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));

        var next = inputs[index + 1];
        next.Focus();
        if (next is TextBox tb)
            tb.SelectAll();
        return true;
    }

    /// <summary>
    /// Multi-line text boxes need Enter for new lines, and an open combo needs it to confirm its
    /// choice, so neither advances.
    /// </summary>
    private static bool IsField(DependencyObject source) => source switch
    {
        TextBox tb => !tb.AcceptsReturn,
        PasswordBox or CheckBox or RadioButton => true,
        ComboBox cb => !cb.IsDropDownOpen,
        _ => false,
    };

    /// <summary>
    /// Campos com handlers de teclado próprios já tratam o Enter e ficam de fora,
    /// para não saltar um campo a cada comando executado por tecla.
    /// </summary>
    private static bool HandlesKeysItself(DependencyObject source)
        => source is UIElement ui
           && (HasHandlers(ui, UIElement.KeyDownEvent) || HasHandlers(ui, UIElement.PreviewKeyDownEvent));

    /// <summary>
    /// Seta para baixo do campo de busca entrega o foco ao primeiro item da listagem da
    /// própria tela, no gesto de balcão: busca → seta → navega na lista.
    /// </summary>
    private static bool SearchToList(DependencyObject source)
    {
        if (source is not TextBox tb || tb.AcceptsReturn // campo comum — Down passa adiante
            || FindAncestor<ComboBox>(tb) is not null     // dentro de um combo não é busca da tela
            || FindAncestor<DatePicker>(tb) is not null)
            return false;

        // Scope is the nearest UserControl, unlike ScopeFor's outermost one, so Down reaches the
        // list beside the box on the same screen.
        var scope = (DependencyObject?)FindAncestor<UserControl>(tb) ?? Window.GetWindow(tb);
        if (scope is null)
            return false;

        if (Descendants<ListView>(scope)
                .FirstOrDefault(l => l.IsVisible && l.Items.Count > 0) is not { } list)
            return false;

        return FocusList(list);
    }

    /// <summary>
    /// Campo de busca da mesma tela da listagem: o primeiro campo de texto editável
    /// fora dela, dentro do mesmo UserControl (ou da janela).
    /// </summary>
    private static TextBox? SearchBoxFor(ListView list)
    {
        var scope = (DependencyObject?)FindAncestor<UserControl>(list) ?? Window.GetWindow(list);
        if (scope is null)
            return null;

        return Descendants<TextBox>(scope).FirstOrDefault(t =>
            t.IsVisible && t.IsEnabled
            && !t.IsReadOnly && !t.AcceptsReturn
            && FindAncestor<ComboBox>(t) is null
            && FindAncestor<DatePicker>(t) is null
            && !list.IsAncestorOf(t));
    }

    // -------------------------------------------------------------- ancestrais

    /// <summary>
    /// Área de trabalho em volta do campo: nas janelas principais, o <c>UserControl</c>
    /// mais externo que o contém; nas demais, a própria janela.
    /// </summary>
    private static DependencyObject ScopeFor(Window window, DependencyObject source)
    {
        // Only these two host windows are split into UserControl workspaces. In any other window
        // the whole window is the scope.
        if (window is not (MainWindow or WorkspaceHostWindow))
            return window;

        DependencyObject? scope = null;
        // Keeps overwriting on each match, so the outermost UserControl wins. Inner user controls
        // are treated as part of one workspace.
        for (var dep = VisualTreeHelper.GetParent(source); dep is not null; dep = VisualTreeHelper.GetParent(dep))
            if (dep is UserControl)
                scope = dep;
        // With no UserControl above, the scope shrinks to the source itself, and Inputs then finds
        // only its own descendants.
        return scope ?? source;
    }

    private static bool InvokeDefaultButton(DependencyObject scope)
    {
        var button = Descendants<Button>(scope)
            .FirstOrDefault(b => b.IsDefault && b.IsVisible && b.IsEnabled);
        if (button is null)
            return false;

        // Aciona o botão pelo peer de automação, como um clique de verdade.
        if (new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke) is not IInvokeProvider invoke)
            return false;

        invoke.Invoke();
        return true;
    }

    // ------------------------------------------------------------ descoberta

    /// <summary>
    /// Diz se o elemento tem handlers de instância registrados para o evento.
    /// </summary>
    private static bool HasHandlers(UIElement element, RoutedEvent routedEvent)
    {
        // The reflected store is absent until a handler is added, and the property lookup may
        // return null. Either way every null propagates to false, meaning "no handlers".
        var store = HandlersStoreProperty?.GetValue(element);
        var method = store?.GetType().GetMethod("GetRoutedEventHandlers",
            new[] { typeof(RoutedEvent) });
        // The array holds only instance handlers; class handlers such as this helper's own are not
        // counted.
        return method?.Invoke(store, new object[] { routedEvent }) is Array { Length: > 0 };
    }

    /// <summary>
    /// Campos de digitação contidos no escopo que realmente participam do foco de
    /// teclado e podem receber o cursor — o que sobra depois de ocultos, disabled
    /// ou fora do Tab Order.
    /// </summary>
    private static IEnumerable<Control> Inputs(DependencyObject root)
        => Descendants<Control>(root)
            .Where(c =>
                c.IsVisible
                && c.IsEnabled
                && c.Focusable
                && c.IsTabStop
                && c switch
            {
                TextBox tb => !tb.IsReadOnly && FindAncestor<ComboBox>(tb) is null,
                PasswordBox or CheckBox or RadioButton or ComboBox => true,
                _ => false,
            });

    /// <summary>
    /// Primeiro ancestral visual do tipo pedido.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject element) where T : DependencyObject
    {
        for (var dep = VisualTreeHelper.GetParent(element); dep is not null; dep = VisualTreeHelper.GetParent(dep))
            if (dep is T found)
                return found;
        return null;
    }

    /// <summary>
    /// Todos os descendentes visuais do tipo pedido, na ordem da árvore, não só o
    /// primeiro em cada galho. Não entra em <c>Popup</c>.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        var stack = new Stack<DependencyObject>();
        stack.Push(root);

        while (stack.Count > 0)
        {
            var current = stack.Pop();
            // The root itself is never returned, only what lies below it.
            if (!ReferenceEquals(current, root) && current is T found)
                yield return found;

            // Popup content is not walked, so open dropdowns and tooltips never supply fields or
            // buttons.
            if (current is Popup)
                continue;

            // Children are pushed in reverse, so they pop in tree order and the results come in
            // depth-first document order.
            for (int i = VisualTreeHelper.GetChildrenCount(current) - 1; i >= 0; i--)
                stack.Push(VisualTreeHelper.GetChild(current, i));
        }
    }
}
