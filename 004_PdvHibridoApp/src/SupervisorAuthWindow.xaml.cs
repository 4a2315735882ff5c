/*
 * Asks a supervisor for an e-mail and password and checks them against one permission code through
 * IAuthService; success closes the dialog with DialogResult true. On a refusal the service's
 * message is shown and the password is cleared for another try. If the check throws, the error is
 * shown and both fields keep their text.
 */
using System.Windows;
using PdvHibrido.Core.Auth;

namespace PdvHibrido.App;

/// <summary>
/// Pede e-mail e senha de um supervisor que tenha a permissão da ação; DialogResult true quer
/// dizer autorizado.
/// </summary>
public partial class SupervisorAuthWindow : Window
{
    private readonly IAuthService _auth;
    private readonly string _permissionCode;

    public SupervisorAuthWindow(IAuthService auth, string permissionCode, string reason)
    {
        _auth = auth;
        _permissionCode = permissionCode;
        InitializeComponent();
        ReasonText.Text = reason;
        // Focus is set on Loaded, once the box can take keyboard focus.
        Loaded += (_, _) => EmailBox.Focus();
    }

    private async void AuthorizeButton_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled during the check so a double click cannot send two requests;
        // finally enables it again.
        AuthorizeButton.IsEnabled = false;
        try
        {
            var result = await _auth.TryAuthorizeSupervisorAsync(EmailBox.Text, PasswordBox.Password, _permissionCode);
            if (result.Success)
            {
                // Setting DialogResult closes the window and makes ShowDialog return true.
                DialogResult = true;
                return;
            }
            ErrorText.Text = result.Message;
            ErrorText.Visibility = Visibility.Visible;
            PasswordBox.Clear();
            PasswordBox.Focus();
        }
        catch (Exception ex)
        {
            ErrorText.Text = "Não foi possível verificar o supervisor: " + ex.Message;
            ErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            AuthorizeButton.IsEnabled = true;
        }
    }
}
