/*
 * Lets a user edit which permission codes a role holds. On load it fetches every permission and
 * the role's current codes, then builds one checkbox per permission, grouped under module
 * headings, and records each box with its code in _checks. Saving collects the checked codes,
 * sends that whole list to the permission service and closes the parent form. A role whose code is
 * ADMIN is shown fully checked and locked, and saving it only closes the form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdvHibrido.App.Dialogs;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Security;

namespace PdvHibrido.App.Views.Forms;

public partial class PermissionEditForm : UserControl
{
    private readonly IPermissionAdminService _permissions;
    private readonly Role _role;
    /// <summary>
    /// Rebuilt on each load; Save reads checked state from here rather than walking the visual
    /// tree.
    /// </summary>
    private readonly List<PermissionCheck> _checks = new();
    /// <summary>
    /// Stops a second save from starting while the first one is still awaiting the service.
    /// </summary>
    private bool _busy;

    private sealed record PermissionCheck(string Code, CheckBox Box);

    public PermissionEditForm(IPermissionAdminService permissions, Role role)
    {
        _permissions = permissions;
        _role = role;
        InitializeComponent();
        RoleTitle.Text = $"Permissoes — {role.Name} ({role.Code})";
        Loaded += async (_, _) => await LoadPermissionsAsync();
    }

    private async Task LoadPermissionsAsync()
    {
        var all = await _permissions.ListPermissionsAsync();
        // Case-insensitive, so "sales.view" in the role's list still ticks the box for
        // "SALES.VIEW".
        var rolePerms = new HashSet<string>(await _permissions.GetRolePermissionCodesAsync(_role.Id),
            StringComparer.OrdinalIgnoreCase);
        _checks.Clear();
        var panel = new StackPanel();
        foreach (var group in all.GroupBy(p => p.Module).OrderBy(g => g.Key))
        {
            panel.Children.Add(new TextBlock
            {
                Text = group.Key.ToUpperInvariant(),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 12, 0, 6),
                Foreground = (Brush)FindResource("TextPrimary")
            });
            foreach (var perm in group.OrderBy(x => x.Code))
            {
                var box = new CheckBox
                {
                    Content = $"{perm.Name}  ({perm.Code})",
                    IsChecked = rolePerms.Contains(perm.Code),
                    Margin = new Thickness(0, 2, 0, 2),
                    Tag = perm.Code
                };
                // ADMIN is matched case-insensitively, and its boxes ignore the stored
                // permissions.
                if (string.Equals(_role.Code, "ADMIN", StringComparison.OrdinalIgnoreCase))
                {
                    box.IsChecked = true;
                    box.IsEnabled = false;
                }
                _checks.Add(new PermissionCheck(perm.Code, box));
                panel.Children.Add(box);
            }
        }
        PermissionsHost.Items.Clear();
        PermissionsHost.Items.Add(panel);
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }
        // ADMIN is handled before any service call, so its stored permissions are never rewritten
        // here.
        if (string.Equals(_role.Code, "ADMIN", StringComparison.OrdinalIgnoreCase))
        {
            Show("Papel ADMIN sempre possui todas as permissoes.", true);
            this.CloseParentFormAsSaved();
            return;
        }
        _busy = true;
        SaveButton.IsEnabled = false;
        try
        {
            // Unchecked boxes are left out, so the service gets the full set to keep: two of five
            // boxes checked sends a two-code list.
            var selected = _checks.Where(c => c.Box.IsChecked == true).Select(c => c.Code).ToList();
            await _permissions.SetRolePermissionsAsync(_role.Id, selected);
            Show("Permissoes salvas.", true);
            this.CloseParentFormAsSaved();
        }
        catch (Exception ex)
        {
            // On failure the form stays open and shows the error in the Danger colour; finally
            // re-enables the button either way.
            Show(ex.Message, false);
        }
        finally
        {
            _busy = false;
            SaveButton.IsEnabled = true;
        }
    }

    private void Show(string message, bool ok)
    {
        MessageText.Text = message;
        MessageText.Foreground = (Brush)FindResource(ok ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }
}
