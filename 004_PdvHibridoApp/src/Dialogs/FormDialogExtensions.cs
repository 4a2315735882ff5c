using System.Windows;

namespace PdvHibrido.App.Dialogs;

/// <summary>
/// Acesso sem casts repetidos à janela <see cref="EntityFormWindow"/> que hospeda
/// os formulários de cadastro.
/// </summary>
public static class FormDialogExtensions
{
    /// <summary>
    /// Resolve a janela de formulário a partir do elemento visual e marca como salvo.
    /// Útil dentro de handlers de botão (ex.: <c>Button_Click</c>) que só têm o <c>UserControl</c>.
    /// </summary>
    public static void CloseParentFormAsSaved(this FrameworkElement form)
    {
        // Outside an EntityFormWindow, for example on a plain window, this does nothing.
        if (Window.GetWindow(form) is EntityFormWindow window)
            window.MarkSaved();
    }
}
