/*
 * Lets the user choose a network mode, port, server address and access key, checks the values, and
 * then either tests a connection to the server or saves the settings and restarts the app. The
 * constructor copies the loaded settings into the fields and checks the radio button that matches
 * their mode. Each mode change re-runs UpdatePanels, which shows only the fields that mode uses.
 * The test and save paths both go through ReadSettings, so one place parses the port and requires
 * a server address for terminals. The signing key cannot be edited here and is carried over
 * unchanged from the settings passed in.
 */
using System.Globalization;
using System.Windows;
using PdvHibrido.Core;
using PdvHibrido.Core.Network;
using PdvHibrido.Network;

namespace PdvHibrido.App;

/// <summary>
/// "Conexão de rede": escolhe o papel deste computador (sozinho, servidor ou terminal), a porta,
/// o endereço do servidor e a chave de acesso; grava em network.json e reinicia o aplicativo,
/// porque os serviços são montados uma vez só, na partida.
/// </summary>
public partial class NetworkSettingsWindow : Window
{
    /// <summary>
    /// These are the settings the window opened with; only their SigningKey is reused when
    /// ReadSettings builds new settings.
    /// </summary>
    private readonly NetworkSettings _settings;

    public NetworkSettingsWindow(NetworkSettings settings)
    {
        _settings = settings;
        InitializeComponent();
        // InvariantCulture writes the port as plain digits with no group separator, so
        // ReadSettings can parse it back with NumberStyles.None.
        PortBox.Text = settings.Port.ToString(CultureInfo.InvariantCulture);
        ServerAddressBox.Text = settings.ServerAddress;
        AccessKeyBox.Text = settings.AccessKey;
        (settings.Mode switch
        {
            NetworkMode.Server => ServerRadio,
            NetworkMode.Terminal => TerminalRadio,
            _ => StandaloneRadio
        }).IsChecked = true;
        // Called explicitly because a radio Checked event raised during InitializeComponent hits
        // the early return in UpdatePanels before the panels exist.
        UpdatePanels();
    }

    /// <summary>
    /// Anything other than Server or Terminal falls back to Standalone, which mirrors the default
    /// arm of the constructor's switch.
    /// </summary>
    private NetworkMode SelectedMode =>
        ServerRadio.IsChecked == true ? NetworkMode.Server
        : TerminalRadio.IsChecked == true ? NetworkMode.Terminal
        : NetworkMode.Standalone;

    private void Mode_Checked(object sender, RoutedEventArgs e) => UpdatePanels();

    private void UpdatePanels()
    {
        // Fired by the XAML while the window is still being built.
        if (TerminalPanel is null || KeyPanel is null || TestButton is null) return;
        var mode = SelectedMode;
        TerminalPanel.Visibility = mode == NetworkMode.Terminal ? Visibility.Visible : Visibility.Collapsed;
        TestButton.Visibility = mode == NetworkMode.Terminal ? Visibility.Visible : Visibility.Collapsed;
        // Standalone hides the key panel, while server and terminal both show it; in server mode
        // the label says that a blank key makes a new one.
        KeyPanel.Visibility = mode == NetworkMode.Standalone ? Visibility.Collapsed : Visibility.Visible;
        KeyLabel.Text = mode == NetworkMode.Server
            ? "Chave de acesso (digite-a nos terminais; em branco, uma nova é gerada)"
            : "Chave de acesso do servidor";
    }

    /// <summary>Monta as configurações a partir dos campos; null (com a mensagem) quando algo está inválido.</summary>
    private NetworkSettings? ReadSettings()
    {
        // NumberStyles.None rejects signs and separators, so "+80" or "8.080" fail while "8080"
        // passes. "0" and "70000" parse but are rejected by the range check.
        if (!int.TryParse(PortBox.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
        {
            ShowMessage("Informe uma porta entre 1 e 65535.", false);
            return null;
        }
        var settings = new NetworkSettings
        {
            Mode = SelectedMode,
            Port = port,
            ServerAddress = ServerAddressBox.Text.Trim(),
            AccessKey = NetworkSettings.NormalizeKey(AccessKeyBox.Text),
            SigningKey = _settings.SigningKey,
        };
        // Only a terminal has to reach a server; a null ServerBaseUri means the address could not
        // be turned into a usable URI.
        if (settings.IsTerminal && settings.ServerBaseUri() is null)
        {
            ShowMessage("Informe o endereço do servidor (ex.: 192.168.1.10).", false);
            return null;
        }
        return settings;
    }

    private async void TestButton_Click(object sender, RoutedEventArgs e)
    {
        var settings = ReadSettings();
        if (settings is null) return;
        // The button stays disabled during the await so repeated clicks cannot start overlapping
        // tests; finally re-enables it even when the test throws.
        TestButton.IsEnabled = false;
        ShowMessage("Testando a conexão…", true);
        try
        {
            // The test button is visible only in terminal mode, and ReadSettings has already
            // checked the server address for terminals.
            using var connection = new RemoteConnection(settings.ServerBaseUri()!, settings.AccessKey, AppVersion.Current, null);
            var result = await connection.TestAsync();
            ShowMessage(result.Message, result.Success);
        }
        catch (Exception ex)
        {
            ShowMessage("Não foi possível testar a conexão: " + ex.Message, false);
        }
        finally
        {
            TestButton.IsEnabled = true;
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var settings = ReadSettings();
        if (settings is null) return;
        try
        {
            // If the save fails, the window stays open with the error shown and no restart
            // happens.
            settings.Save();
        }
        catch (Exception ex)
        {
            ShowMessage("Não foi possível gravar a configuração: " + ex.Message, false);
            return;
        }
        MessageBox.Show(this, "A configuração de rede foi gravada. A Padaria vai reiniciar para aplicá-la.",
            "Conexão de rede", MessageBoxButton.OK, MessageBoxImage.Information);
        // Setting DialogResult marks the dialog as accepted before the restart is requested.
        DialogResult = true;
        ((App)Application.Current).Restart();
    }

    private void ShowMessage(string message, bool success)
    {
        MessageText.Text = message;
        // The colour comes from the Success or Danger brush resource, looked up from this window.
        MessageText.Foreground = (System.Windows.Media.Brush)FindResource(success ? "Success" : "Danger");
        MessageText.Visibility = Visibility.Visible;
    }
}
