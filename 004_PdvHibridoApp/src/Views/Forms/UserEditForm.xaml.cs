/*
 * Drives a form that either creates a user (password entered up front) or edits one (name, email,
 * role, with a separate password change). The mode is fixed once by whether UserEditData was
 * passed. The results of IUserAdminService calls are shown in MessageText. A shared _busy flag
 * keeps the async handlers from overlapping.
 */
using System.Windows;
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Security;

namespace PdvHibrido.App.Views.Forms;

public partial class UserEditForm
{
    private readonly IUserAdminService _users;
    /// <summary>
    /// Null means create mode; it picks which service call Save_Click makes.
    /// </summary>
    private readonly int? _editingId;
    private bool _busy;

    public UserEditForm(IUserAdminService users, UserEditData? data)
    {
        _users = users;
        _editingId = data?.Id;
        InitializeComponent();

        if (data is null)
        {
            FormTitle.Text = "Novo usuario";
            PasswordLabel.Visibility = Visibility.Visible;
            PasswordBox.Visibility = Visibility.Visible;
            PasswordButton.Visibility = Visibility.Collapsed;
            // Create mode preselects the third role item.
            RoleBox.SelectedIndex = 2;
        }
        else
        {
            FormTitle.Text = "Editar usuario";
            NameBox.Text = data.Name;
            EmailBox.Text = data.Email;
            SelectRole(data.Role);
            PasswordLabel.Visibility = Visibility.Collapsed;
            PasswordBox.Visibility = Visibility.Collapsed;
            PasswordButton.Visibility = Visibility.Visible;
        }

        Loaded += (_, _) => NameBox.Focus();
    }

    private void SelectRole(UserRole role)
    {
        // Matches the item's Tag to the enum name, ignoring case. If nothing matches, the current
        // selection is left as it is.
        for (int i = 0; i < RoleBox.Items.Count; i++)
        {
            if (RoleBox.Items[i] is System.Windows.Controls.ComboBoxItem item
                && string.Equals(item.Tag?.ToString(), role.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                RoleBox.SelectedIndex = i;
                return;
            }
        }
    }

    /// <summary>
    /// Falls back to Caixa when nothing is selected or a Tag does not parse.
    /// </summary>
    private UserRole SelectedRole()
        => RoleBox.SelectedItem is System.Windows.Controls.ComboBoxItem item
           && Enum.TryParse(item.Tag?.ToString(), out UserRole role)
            ? role
            : UserRole.Caixa;

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // The handlers are async void, so a second click could start a second request while the
        // first is awaited; the flag and the disabled button stop that.
        if (_busy) return;
        _busy = true;
        SaveButton.IsEnabled = false;
        try
        {
            // Editing sends no password; only creation passes PasswordBox.Password.
            SecurityActionResult result = _editingId is int id
                ? await _users.UpdateAsync(id, NameBox.Text, EmailBox.Text, SelectedRole())
                : await _users.CreateAsync(NameBox.Text, EmailBox.Text, PasswordBox.Password, SelectedRole());
            Show(result.Message, result.Success);
            if (result.Success) this.CloseParentFormAsSaved();
        }
        finally
        {
            _busy = false;
            SaveButton.IsEnabled = true;
        }
    }

    private async void SetPassword_Click(object sender, RoutedEventArgs e)
    {
        // Works in two clicks: the first only reveals the password box, and the second sends what
        // was typed.
        if (_editingId is not int id || _busy) return;

        string newPassword = PasswordBox.Password;
        if (PasswordBox.Visibility != Visibility.Visible)
        {
            PasswordLabel.Visibility = Visibility.Visible;
            PasswordBox.Visibility = Visibility.Visible;
            PasswordBox.Focus();
            Show("Digite a nova senha e clique novamente em Trocar senha.", ok: true);
            return;
        }

        _busy = true;
        try
        {
            SecurityActionResult result = await _users.SetPasswordAsync(id, newPassword);
            Show(result.Message, result.Success);
            // The box is cleared whether or not the change succeeded.
            PasswordBox.Clear();
        }
        finally
        {
            _busy = false;
        }
    }

    private void Show(string message, bool ok)
    {
        MessageText.Text = message;
        // FindResource throws if no "Success" or "Danger" resource is found up the element tree.
        MessageText.Foreground = (System.Windows.Media.Brush)FindResource(ok ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }

    public sealed record UserEditData(int Id, string Name, string Email, UserRole Role);
}
