using System.Windows;

namespace PdvHibrido.App;

/// <summary>Janela avulsa que hospeda uma área de trabalho (uma tela UserControl), como a janela principal.</summary>
public partial class WorkspaceHostWindow : Window
{
    public WorkspaceHostWindow(string title, FrameworkElement workspace)
    {
        InitializeComponent();
        Title = title;
        WorkspaceHost.Content = workspace;
    }
}
