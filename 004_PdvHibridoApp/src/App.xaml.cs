/*
 * Starts the pt-BR point-of-sale desktop app and controls its lifetime. Startup runs in a fixed
 * order: it may show a support message and exit, then sets up logging, waits for a previous
 * instance, loads the network mode, builds the service container, readies the database, may start
 * the network server and finally shows login and the main window. Shutdown stays explicit until a
 * main window is up, then follows that window's closing. `Restart` launches a new process that
 * waits for this one, and `_restarting` stops the login flow and startup errors while this process
 * shuts down.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using PdvHibrido.App.Input;
using PdvHibrido.App.Printing;
using PdvHibrido.App.Views.Forms;
using PdvHibrido.Core;
using PdvHibrido.Core.Address;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.License;
using PdvHibrido.Core.Network;
using PdvHibrido.Core.Security;
using PdvHibrido.Infrastructure;
using PdvHibrido.Network;
using Serilog;

namespace PdvHibrido.App
{
    public partial class App : Application
    {
        /// <summary>
        /// Root container built once in BuildServices and disposed in OnExit; null until then,
        /// which ShowLoginAndMain treats as a failed login.
        /// </summary>
        private ServiceProvider? _services;
        /// <summary>
        /// Set only when server mode started successfully, so OnExit disposes a server only if one
        /// is running.
        /// </summary>
        private NetworkServer? _networkServer;
        /// <summary>
        /// Set by Restart and never cleared; once true, login results and startup exceptions are
        /// ignored.
        /// </summary>
        private bool _restarting;
        private const string WaitForPidArg = "--aguardar";

        /// <summary>
        /// Being async void, any failure after the first await would escape the caller, so the
        /// whole startup sequence sits inside one try/catch.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            var culture = CultureInfo.GetCultureInfo("pt-BR");
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;
            // Without this override WPF elements keep their own default language, and bound dates
            // and numbers would not use the pt-BR culture set above.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(culture.IetfLanguageTag)));

            KeyNav.Register();
            GridSort.Register();
            WindowFit.Register();

            base.OnStartup(e);
            // With the default mode, closing the login dialog, the only open window, would end the
            // app before the main window could be shown.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            string? supportMessage = null;
            // This path returns before logging is configured, so it leaves no log entry.
            if (PasswordRecoveryCodes.TrySupportMessage(e.Args, DateTimeOffset.UtcNow, out supportMessage))
            {
                MessageBox.Show(supportMessage, "Padaria — código de liberação", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }

            ApplyAppIconToAllWindows();

            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                if (args.ExceptionObject is Exception ex)
                {
                    Log.Fatal(ex, "Excecao nao tratada no dominio");
                }
            };

            // Writes one file per day, named after the "pdv-" prefix plus the date, and keeps the
            // last 14.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(
                    Path.Combine(AppPaths.LogsDirectory, "pdv-.log"),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 14)
                .CreateLogger();

            try
            {
                // The wait comes first so a process being replaced has up to 15 seconds to exit
                // before settings, database and server port are opened here.
                WaitForPreviousInstance(e.Args);
                LoadNetworkSettings();
                // BuildServices reads NetworkSettings.Current, so LoadNetworkSettings must run
                // before it.
                BuildServices();
                await _services!.EnsureDatabaseReadyAsync();
                Log.Information("Banco pronto em {Path}", AppPaths.DatabasePath);

                if (NetworkSettings.Current.IsServer)
                {
                    await StartNetworkServerAsync();
                }

                if (!ShowLoginAndMain())
                {
                    Shutdown();
                }
            }
            catch (Exception ex)
            {
                // A Restart triggered during startup ends here without a message or log entry.
                if (_restarting)
                {
                    return;
                }
                Log.Fatal(ex, "Falha ao iniciar o Padaria");
                MessageBox.Show("Nao foi possivel iniciar o aplicativo.\n\n" + ex.Message, "Padaria", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
            }
        }

        public void RestartToLogin()
        {
            // Must come before closing the main window; under OnMainWindowClose that close would
            // shut the app down.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            foreach (var window in Windows.Cast<Window>().ToList())
            {
                if (window is PdvHibrido.App.MainWindow)
                {
                    window.Close();
                }
            }
            MainWindow = null;
            if (!ShowLoginAndMain())
            {
                Shutdown();
            }
        }

        private bool ShowLoginAndMain()
        {
            if (_services == null)
            {
                return false;
            }

            var login = _services.GetRequiredService<LoginWindow>();
            bool loggedIn = login.ShowDialog() == true;
            // Restart may have been called while the dialog was open; returning false makes the
            // caller's Shutdown run on a process that is already closing.
            if (_restarting)
            {
                return false;
            }

            var session = _services.GetRequiredService<AuthSession>();
            if (!loggedIn || !session.IsAuthenticated)
            {
                return false;
            }

            // Windows are registered as transient, so every login after RestartToLogin gets a
            // fresh LoginWindow and MainWindow.
            var main = _services.GetRequiredService<MainWindow>();
            MainWindow = main;
            main.Show();
            if (login.OpenLicenseAfterLogin)
            {
                main.NavigateToLicenseOnStart();
            }
            // Switched only after the main window is shown, so from now on closing it ends the
            // app.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            return true;
        }

        /// <summary>
        /// The icon is loaded once and shared. The class handler fires on every window's Loaded and
        /// sets the icon only where none was assigned.
        /// </summary>
        private static void ApplyAppIconToAllWindows()
        {
            var icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/app.ico", UriKind.Absolute));
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
            {
                if (sender is Window window && window.Icon == null)
                {
                    window.Icon = icon;
                }
            }));
        }

        /// <summary>
        /// The child gets "--aguardar &lt;pid&gt;", so it waits for this process. If ProcessPath is
        /// null, the app just shuts down without relaunching.
        /// </summary>
        public void Restart()
        {
            _restarting = true;
            string? path = Environment.ProcessPath;
            if (path != null)
            {
                Process.Start(new ProcessStartInfo(path, $"{WaitForPidArg} {Environment.ProcessId}") { UseShellExecute = false });
            }
            Shutdown();
        }

        /// <summary>
        /// For args ["--aguardar", "4321"] it waits up to 15000 ms for process 4321. A missing or
        /// non-numeric value returns at once. A timeout is ignored and startup goes on.
        /// </summary>
        private static void WaitForPreviousInstance(string[] args)
        {
            int index = Array.IndexOf(args, WaitForPidArg);
            if (index < 0 || index + 1 >= args.Length || !int.TryParse(args[index + 1], out int pid))
            {
                return;
            }
            try
            {
                using var previous = Process.GetProcessById(pid);
                previous.WaitForExit(15000);
            }
            catch (ArgumentException)
            {
            }
        }

        private static void LoadNetworkSettings()
        {
            var settings = NetworkSettings.Load(null);
            // A terminal whose server address does not parse falls back to standalone, keeping its
            // port. The fallback is not saved here, so the stored terminal settings stay on disk
            // to be corrected.
            if (settings.IsTerminal && settings.ServerBaseUri() == null)
            {
                MessageBox.Show("O endereco do servidor configurado neste terminal e invalido. A Padaria vai abrir com o banco deste computador; corrija em \"Conexao de rede\" na tela de entrada.", "Padaria", MessageBoxButton.OK, MessageBoxImage.Warning);
                settings = new NetworkSettings { Mode = NetworkMode.Standalone, Port = settings.Port };
            }
            else if (settings.IsServer)
            {
                settings.Save(null);
            }
            NetworkSettings.Current = settings;
            Log.Information("Modo de rede: {Mode}", settings.Mode);
        }

        /// <summary>
        /// A failure here is logged and shown but not rethrown, so the app keeps running on the
        /// local database and _networkServer stays null.
        /// </summary>
        private async Task StartNetworkServerAsync()
        {
            try
            {
                _networkServer = await NetworkServer.StartAsync(_services!, NetworkSettings.Current, false, null, default);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Falha ao iniciar o servidor de rede");
                MessageBox.Show(
                    $"Nao foi possivel iniciar o servidor de rede na porta {NetworkSettings.Current.Port}.\n\n{ex.Message}\n\n" +
                    "Este computador funciona normalmente, mas os terminais nao vao conectar ate resolver (verifique se outra Padaria ja esta aberta ou troque a porta em \"Conexao de rede\").",
                    "Padaria", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BuildServices()
        {
            var services = new ServiceCollection();
            services.AddInfrastructure(null);
            if (NetworkSettings.Current.IsTerminal)
            {
                // Terminal registrations are added after the infrastructure ones, so in terminal
                // mode they can take the place of the local services.
                services.AddNetworkTerminal(NetworkSettings.Current, null, null);
            }
            services.AddTransient<LoginWindow>();
            services.AddSingleton<ReceiptPrinter>();
            services.AddTransient<MainWindow>();
            _services = services.BuildServiceProvider();

            // The mere presence of this marker file in the data directory turns on
            // SupportAnalysis; its contents are not read.
            if (File.Exists(Path.Combine(AppPaths.DataDirectory, "suporte-analise")))
            {
                _services.GetRequiredService<LicenseOptions>().SupportAnalysis = true;
            }

            // These controls are not created by the container, so they get their services through
            // static properties set once here.
            CepField.Service = _services.GetRequiredService<ICepLookupService>();
            ReportPreviewWindow.CompanyService = _services.GetRequiredService<ICompanyService>();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            var server = _networkServer;
            if (server != null)
            {
                // Disposal runs on the thread pool so its continuations do not need the UI thread
                // blocked in Wait. The 5-second limit keeps exit from hanging, and a timeout
                // leaves disposal unfinished.
                Task.Run(() => server.DisposeAsync().AsTask()).Wait(TimeSpan.FromSeconds(5));
            }
            _services?.Dispose();
            Log.CloseAndFlush();
            base.OnExit(e);
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs args)
        {
            // Server-reported errors are shown as warnings without logging. Kind "session" with a
            // main window open sends the user back to login.
            if (args.Exception is RemoteServerException remote)
            {
                args.Handled = true;
                MessageBox.Show(remote.Message, "Padaria", MessageBoxButton.OK, MessageBoxImage.Warning);
                if (remote.Kind == "session" && MainWindow is PdvHibrido.App.MainWindow)
                {
                    RestartToLogin();
                }
                return;
            }

            Log.Error(args.Exception, "Excecao nao tratada na UI");
            MessageBox.Show("Ocorreu um erro inesperado.\n\n" + args.Exception.Message, "Padaria", MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking other UI exceptions handled keeps the app running after they are logged and
            // shown.
            args.Handled = true;
        }
    }
}
