/*
 * Runs a login dialog that switches one window among three modes: normal sign-in, forced
 * replacement of the installation default password, and admin password reset with a machine code.
 * It does this by toggling panels and relabelling one primary button. LoginButton_Click picks the
 * mode from the _recovering and _mustChangePassword flags. Every successful path ends in
 * FinishLoginAsync, where the license check decides whether the login stands. The shared
 * AuthSession is read after login to find the user whose password is replaced and to decide
 * settings access. The caller reads DialogResult and OpenLicenseAfterLogin once the dialog closes.
 */
using System.Threading.Tasks;
using System.Windows;
using PdvHibrido.Core;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.License;
using PdvHibrido.Core.Network;
using PdvHibrido.Core.Security;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;

namespace PdvHibrido.App;

public partial class LoginWindow : Window
{
    private readonly IAuthService _authService;
    private readonly ILicenseService _licenseService;
    private readonly IUserAdminService _users;
    private readonly IPasswordRecoveryService _recovery;
    private readonly AuthSession _session;
    /// <summary>
    /// Re-entry guard across awaits: a second click while a login, reset or save is pending returns
    /// at once.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Mode flags. ShowLogin clears both, ShowChangePassword clears _recovering, and the Forgot
    /// button is hidden in change-password mode, so the two are not set together through the shown
    /// handlers.
    /// </summary>
    private bool _mustChangePassword;
    private bool _recovering;

    public LoginWindow(
        IAuthService authService,
        ILicenseService licenseService,
        IUserAdminService users,
        IPasswordRecoveryService recovery,
        AuthSession session)
    {
        _authService = authService;
        _licenseService = licenseService;
        _users = users;
        _recovery = recovery;
        _session = session;

        InitializeComponent();
        VersionText.Text = $"Versão {AppVersion.Current}";
        NetworkText.Text = NetworkDescription(NetworkSettings.Current);
        // Focus is set once the window has loaded rather than directly in the constructor.
        Loaded += (_, _) => EmailBox.Focus();
    }

    /// <summary>
    /// Example: Server mode on port 5000 yields the text with "(porta 5000)". In Terminal mode the
    /// null-conditional makes an unset server URI append nothing after the prefix. Any other mode
    /// gets the local-only text.
    /// </summary>
    internal static string NetworkDescription(NetworkSettings settings) => settings.Mode switch
    {
        NetworkMode.Server => $"Servidor da rede (porta {settings.Port})",
        NetworkMode.Terminal => "Terminal · servidor " + settings.ServerBaseUri()?.Authority,
        _ => "Somente este computador"
    };

    private void NetworkButton_Click(object sender, RoutedEventArgs e)
    {
        var settings = NetworkSettings.Current;
        // Terminals open their network settings directly. Other modes first need an administrator
        // holding "security.manage_users".
        if (!settings.IsTerminal)
        {
            var auth = new SupervisorAuthWindow(
                _authService,
                "security.manage_users",
                "Informe um administrador para alterar a conexão de rede deste computador.")
            {
                Owner = this
            };
            // ShowDialog returns a nullable bool, so only an explicit true continues. Cancelling
            // or closing the prompt aborts.
            if (auth.ShowDialog() != true) return;
        }
        new NetworkSettingsWindow(settings) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Set only in FinishLoginAsync, just before the dialog closes successfully.
    /// </summary>
    public bool OpenLicenseAfterLogin { get; private set; }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        _busy = true;
        ErrorText.Visibility = Visibility.Collapsed;
        Cursor = Cursors.Wait;
        try
        {
            // Recovery is checked before the change-password mode, so the primary button resets
            // when the recovery panel is showing.
            if (_recovering)
            {
                await ResetPasswordAsync();
                return;
            }

            if (_mustChangePassword)
            {
                await SaveNewPasswordAsync();
                return;
            }

            var result = await _authService.LoginAsync(EmailBox.Text, PasswordBox.Password);
            if (!result.Success)
            {
                ShowError(result.Message);
                PasswordBox.Clear();
                PasswordBox.Focus();
                return;
            }

            // This reads the password still in the box. It must run before ShowChangePassword
            // clears it. The login has already succeeded, so the session stays open while the user
            // picks a new password.
            if (DefaultCredentials.IsDefaultPassword(PasswordBox.Password))
            {
                ShowChangePassword();
                return;
            }

            await FinishLoginAsync();
        }
        finally
        {
            // Runs on every early return and on exceptions, so the window never stays locked with
            // a wait cursor.
            _busy = false;
            Cursor = Cursors.Arrow;
        }
    }

    private void ForgotButton_Click(object sender, RoutedEventArgs e)
    {
        // On a terminal, recovery is refused because the users live on the server computer.
        if (NetworkSettings.Current.IsTerminal)
        {
            ShowError("Neste terminal os usuários ficam no computador servidor. Abra o Padaria lá e use Esqueci a senha.");
            return;
        }

        _recovering = true;
        ErrorText.Visibility = Visibility.Collapsed;
        // The recovery panel needs a taller window. ShowLogin restores 720, and ShowChangePassword
        // leaves the height unchanged.
        Height = 860;
        TitleText.Text = "Redefinir senha";
        SubtitleText.Text = "Leia o código desta máquina para o suporte. Com a liberação, a senha nova substitui a antiga.";
        LoginPanel.Visibility = Visibility.Collapsed;
        ChangePasswordPanel.Visibility = Visibility.Collapsed;
        RecoveryPanel.Visibility = Visibility.Visible;
        ForgotButton.Visibility = Visibility.Collapsed;
        LoginButton.Content = "Redefinir senha";
        MachineCodeBox.Text = _recovery.CurrentMachineCode();
        // Prefills the email only when empty: the trimmed login email, or a fallback address when
        // that is blank too.
        if (string.IsNullOrWhiteSpace(RecoveryEmailBox.Text))
            RecoveryEmailBox.Text = string.IsNullOrWhiteSpace(EmailBox.Text) ? "admin@pdv.local" : EmailBox.Text.Trim();
        RecoveryUnlockBox.Focus();
    }

    private void BackToLogin_Click(object sender, RoutedEventArgs e) => ShowLogin();

    private void CopyMachineCode_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(MachineCodeBox.Text))
            Clipboard.SetText(MachineCodeBox.Text);
    }

    private void ShowLogin()
    {
        _recovering = false;
        _mustChangePassword = false;
        Height = 720;
        TitleText.Text = "Bem-vindo de volta";
        SubtitleText.Text = "Entre para acessar vendas, caixa e produção da padaria.";
        RecoveryPanel.Visibility = Visibility.Collapsed;
        ChangePasswordPanel.Visibility = Visibility.Collapsed;
        LoginPanel.Visibility = Visibility.Visible;
        ForgotButton.Visibility = Visibility.Visible;
        LoginButton.Content = "Entrar";
        ErrorText.Visibility = Visibility.Collapsed;
        EmailBox.Focus();
    }

    private async Task ResetPasswordAsync()
    {
        // Validated locally before contacting the recovery service, so a mismatched or rejected
        // password never consumes the unlock code.
        var invalid = DefaultCredentials.ValidateNewPassword(RecoveryPasswordBox.Password, RecoveryConfirmBox.Password);
        if (invalid != null)
        {
            ShowError(invalid);
            RecoveryPasswordBox.Focus();
            return;
        }

        var result = await _recovery.ResetAdminPasswordAsync(
            RecoveryEmailBox.Text,
            RecoveryUnlockBox.Text,
            RecoveryPasswordBox.Password);
        if (!result.Success)
        {
            ShowError(result.Message);
            RecoveryUnlockBox.Focus();
            return;
        }

        // After the reset, the user is logged in with the new password so that the session is
        // populated for FinishLoginAsync. The secret boxes are cleared whatever the outcome.
        var entry = await _authService.LoginAsync(RecoveryEmailBox.Text, RecoveryPasswordBox.Password);
        RecoveryPasswordBox.Clear();
        RecoveryConfirmBox.Clear();
        RecoveryUnlockBox.Clear();
        if (!entry.Success)
        {
            // ShowLogin hides ErrorText, so the error must be shown after it.
            ShowLogin();
            ShowError(entry.Message);
            return;
        }

        await FinishLoginAsync();
    }

    private void ShowChangePassword()
    {
        _mustChangePassword = true;
        _recovering = false;
        PasswordBox.Clear();
        TitleText.Text = "Crie uma nova senha";
        SubtitleText.Text = "Você entrou com a senha padrão de instalação. Para proteger o sistema, defina uma senha só sua antes de continuar.";
        LoginPanel.Visibility = Visibility.Collapsed;
        RecoveryPanel.Visibility = Visibility.Collapsed;
        ForgotButton.Visibility = Visibility.Collapsed;
        ChangePasswordPanel.Visibility = Visibility.Visible;
        LoginButton.Content = "Salvar senha e entrar";
        NewPasswordBox.Focus();
    }

    private async Task SaveNewPasswordAsync()
    {
        var invalid = DefaultCredentials.ValidateNewPassword(NewPasswordBox.Password, ConfirmPasswordBox.Password);
        if (invalid != null)
        {
            ShowError(invalid);
            NewPasswordBox.Focus();
            return;
        }

        // The session from the default-password login supplies the user id. Without it, there is
        // no user to update.
        var user = _session.CurrentUser;
        if (user == null)
        {
            ShowError("Sessão expirada. Feche e entre novamente.");
            return;
        }

        var result = await _users.SetPasswordAsync(user.Id, NewPasswordBox.Password);
        // The password boxes are kept on failure so the user can retry without retyping.
        if (!result.Success)
        {
            ShowError(result.Message);
            return;
        }

        NewPasswordBox.Clear();
        ConfirmPasswordBox.Clear();
        await FinishLoginAsync();
    }

    private async Task FinishLoginAsync()
    {
        var eval = await _licenseService.EvaluateForLoginAsync();
        // A blocking license is overridden for users with settings access. Anyone else is signed
        // out, because the successful login already opened the session.
        if (eval.BlocksLogin && !_session.CanAccessSettings)
        {
            _session.SignOut();
            ShowError(eval.UserMessage);
            PasswordBox.Clear();
            PasswordBox.Focus();
            return;
        }

        // Example: a license that is not allowed and blocks login, with an admin user, closes the
        // dialog with this flag true. A license that is not allowed but does not block lets a
        // non-admin in with the flag false.
        OpenLicenseAfterLogin = !eval.Allowed && _session.CanAccessSettings;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Errors are never cleared here. LoginButton_Click, ForgotButton_Click and ShowLogin hide
    /// ErrorText when they start.
    /// </summary>
    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
