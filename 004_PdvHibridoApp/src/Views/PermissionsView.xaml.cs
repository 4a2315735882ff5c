/*
 * Lists roles from IPermissionAdminService and opens PermissionEditForm for the selected role,
 * either from the edit button or by double click. After a confirmed save it shows a success line
 * and reloads the roles. Warnings and confirmations go to a single status line through Show.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.App.Views.Forms;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Security;

namespace PdvHibrido.App.Views;

/// <summary>Lista de papéis; editar abre as permissões do papel selecionado.</summary>
public partial class PermissionsView : UserControl
{
    private readonly IPermissionAdminService _permissions;

    public PermissionsView(IPermissionAdminService permissions)
    {
        _permissions = permissions;
        InitializeComponent();
        Loaded += async (_, _) => await LoadRolesAsync();
    }

    private async Task LoadRolesAsync()
    {
        // Each load replaces the whole item source with the service's current list.
        RolesList.ItemsSource = await _permissions.ListRolesAsync();
    }

    private async void Edit_Click(object sender, RoutedEventArgs e) => await OpenEditAsync();

    private async void RolesList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => await OpenEditAsync();

    private async Task OpenEditAsync()
    {
        // With no role selected, nothing opens and the user is told to pick one.
        if (RolesList.SelectedItem is not Role role)
        {
            Show("Selecione um papel.", false);
            return;
        }
        var form = new PermissionEditForm(_permissions, role);
        if (EntityFormWindow.ShowFor(this, $"Permissoes — {role.Name}", form, 560, 640) == true)
        {
            // The message is set before the reload, so it is visible while the roles are fetched
            // again.
            Show("Permissoes salvas.", true);
            await LoadRolesAsync();
        }
    }

    private void Show(string message, bool ok)
    {
        MessageText.Text = message;
        MessageText.Foreground = (Brush)FindResource(ok ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }
}
