using Microsoft.Extensions.DependencyInjection;
using PdvHibrido.Core.Auth;
using PdvHibrido.Infrastructure;

// SessionManager.Configure keeps one process-wide session, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PdvHibrido.Tests;

/// <summary>
/// The services as App.BuildServices joins them: AddInfrastructure on a new database file, then
/// EnsureDatabaseReadyAsync; by default signed in as the seeded admin, as LoginWindow does.
/// </summary>
public sealed class TestApp : IAsyncDisposable
{
    public const string AdminEmail = "admin@pdv.local";
    public const string AdminPassword = "admin123";

    private readonly bool _ownsFolder;

    private TestApp(string folder, ServiceProvider services, bool ownsFolder)
    {
        Folder = folder;
        Services = services;
        _ownsFolder = ownsFolder;
    }

    public string Folder { get; }
    public ServiceProvider Services { get; }

    public static async Task<TestApp> StartAsync(bool signIn = true, string? folder = null)
    {
        var ownsFolder = folder is null;
        folder ??= Directory.CreateTempSubdirectory("pdv-test-").FullName;
        var services = new ServiceCollection().AddInfrastructure(Path.Combine(folder, "pdv.db")).BuildServiceProvider();
        await services.EnsureDatabaseReadyAsync();
        var app = new TestApp(folder, services, ownsFolder);
        if (signIn)
            Assert.True((await app.LoginAsync(AdminEmail, AdminPassword)).Success);
        return app;
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public Task<LoginResult> LoginAsync(string email, string password) => Get<IAuthService>().LoginAsync(email, password);

    public int UserId => Get<AuthSession>().CurrentUser!.Id;

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        if (_ownsFolder)
            try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
