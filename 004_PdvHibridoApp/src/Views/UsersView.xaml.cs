/*
 * Lists users and opens UserEditForm in an EntityFormWindow. A new user gets null data, and an
 * edit gets a UserEditData built from the selected row. The list reloads after a true result.
 * ToggleButton_Click flips the user's active state and reloads on success. UserRow shows each User
 * as display text and also keeps the Id, Name, Email and Role that the edit data is built from.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.App.Views.Forms;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Security;

namespace PdvHibrido.App.Views;

/// <summary>Usuários do sistema: criar, editar (e trocar senha no formulário), ativar/inativar.</summary>
public partial class UsersView : UserControl
{
    private readonly IUserAdminService _service;
    /// <summary>
    /// Guards the active toggle against a second click while the service call is awaited.
    /// </summary>
    private bool _busy;

    public UsersView(IUserAdminService service)
    {
        _service = service;
        InitializeComponent();
        Loaded += async (_, _) => await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        var items = await _service.ListAsync();
        ItemsList.ItemsSource = items.Select(x => new UserRow(x)).ToList();
    }

    private async void NewButton_Click(object sender, RoutedEventArgs e)
    {
        // Null data makes the form a new-user form.
        var editor = new UserEditForm(_service, null);
        if (EntityFormWindow.ShowFor(this, "Novo usuário", editor, width: 520, height: 480) == true)
        {
            await ReloadAsync();
            ShowMessage("Usuário salvo.", success: true);
        }
    }

    private async void EditButton_Click(object sender, RoutedEventArgs e) => await OpenEditAsync();

    private async void ItemsList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => await OpenEditAsync();

    private async Task OpenEditAsync()
    {
        if (ItemsList.SelectedItem is not UserRow row)
        {
            ShowMessage("Selecione um usuário para editar.", success: false);
            return;
        }

        // The edit data comes from the row as loaded at the last reload, not from a fresh read,
        // and carries only id, name, e-mail and role.
        var editor = new UserEditForm(_service, new UserEditForm.UserEditData(row.Id, row.Name, row.Email, row.Role));
        // Only a true result reloads and confirms; closing the window any other way changes
        // nothing here.
        if (EntityFormWindow.ShowFor(this, "Editar usuário", editor, width: 520, height: 480) == true)
        {
            await ReloadAsync();
            ShowMessage("Usuário salvo.", success: true);
        }
    }

    private async void ToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // The same message appears whether no row is selected or a toggle is still running.
        if (_busy || ItemsList.SelectedItem is not UserRow row) { ShowMessage("Selecione um usuário.", false); return; }
        _busy = true;
        try
        {
            var result = await _service.ToggleActiveAsync(row.Id);
            ShowMessage(result.Message, result.Success);
            // Reloads only on success, so after a failure the list keeps its previous state.
            if (result.Success) await ReloadAsync();
        }
        finally { _busy = false; }
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        MessageText.Foreground = (Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    private sealed class UserRow(User u)
    {
        public int Id => u.Id;
        public string Name => u.Name;
        public string Email => u.Email;
        public UserRole Role => u.Role;
        /// <summary>
        /// The role is shown by its enum member name.
        /// </summary>
        public string RoleLabel => u.Role.ToString();
        /// <summary>
        /// Uses the fixed day/month/year hour:minute pattern, and users who never logged in show a
        /// dash.
        /// </summary>
        public string LastLogin => u.LastLoginAt?.ToString("dd/MM/yyyy HH:mm") ?? "—";
        /// <summary>
        /// Any status other than Active is shown as "Inativo".
        /// </summary>
        public string StatusLabel => u.Status == UserStatus.Active ? "Ativo" : "Inativo";
    }
}
