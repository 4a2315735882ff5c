/*
 * Registers the point-of-sale infrastructure services in the dependency-injection container and
 * brings a local SQLite database to the shape this build expects. AddInfrastructure builds one
 * connection string and shares it between a singleton context factory and a scoped context. It
 * then binds authentication, licensing, update, catalog, stock, sales, finance and fiscal services
 * with singleton or transient lifetimes. EnsureDatabaseReadyAsync opens a scope, runs
 * EnsureSchemaAsync and then the seeders, in that order. EnsureSchemaAsync lets EF Core create a
 * brand-new database, then runs a fixed sequence of idempotent shims that create missing tables
 * and add missing columns, using TableExistsAsync and ColumnExistsAsync, and finally records the
 * schema version in app_meta.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PdvHibrido.Core;
using PdvHibrido.Core.Address;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Comandas;
using PdvHibrido.Core.Integrations;
using PdvHibrido.Core.Fiscal;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.License;
using PdvHibrido.Core.Operations;
using PdvHibrido.Core.Printing;
using PdvHibrido.Core.Production;
using PdvHibrido.Core.Security;
using PdvHibrido.Core.Settings;
using PdvHibrido.Core.Stock;
using PdvHibrido.Core.Updates;
using PdvHibrido.Infrastructure.Auth;
using PdvHibrido.Infrastructure.Address;
using PdvHibrido.Infrastructure.Catalog;
using PdvHibrido.Infrastructure.Comandas;
using PdvHibrido.Infrastructure.Integrations;
using PdvHibrido.Infrastructure.Fiscal;
using PdvHibrido.Infrastructure.License;
using PdvHibrido.Infrastructure.Operations;
using PdvHibrido.Infrastructure.Persistence;
using PdvHibrido.Infrastructure.Printing;
using PdvHibrido.Infrastructure.Production;
using PdvHibrido.Infrastructure.Security;
using PdvHibrido.Infrastructure.Settings;
using PdvHibrido.Infrastructure.Stock;
using PdvHibrido.Infrastructure.Updates;

namespace PdvHibrido.Infrastructure;

/// <summary>
/// Public entry points are the registration extension on IServiceCollection and the
/// database-preparation extension on IServiceProvider; every other method is private and is reached
/// from EnsureDatabaseReadyAsync, either directly or through EnsureSchemaAsync.
/// </summary>
public static class DependencyInjection
{
    /// <summary>
    /// Versão mínima do schema exigida por esta aplicação.
    /// Ao publicar uma nova versão, incremente este valor <b>apenas</b>
    /// quando for necessário add novas tabelas/colunas — use os métodos
    /// EnsureSchema* para criar/corrigir o banco automaticamente na
    /// inicialização. Quando o <c>AppMeta.schema_version</c> for
    /// consistente, nenhuma migração manual é necessária: basta atualizar
    /// o executável.
    /// </summary>
    public const string CurrentSchemaVersion = "22";

    /// <summary>
    /// Returns the same collection so calls can be chained. databasePath only decides which file
    /// the connection string names, and both context registrations below use that one string.
    /// </summary>
    public static IServiceCollection AddInfrastructure(
        this IServiceCollection services,
        string? databasePath = null)
    {
        // A null argument falls back to AppPaths.DatabasePath; any non-null value is used exactly
        // as given.
        var dbPath = databasePath ?? AppPaths.DatabasePath;
        // Mode=ReadWriteCreate opens the file for reading and writing and creates it when absent,
        // so EnsureCreatedAsync can start from no file at all. Cache=Shared lets connections in
        // this process share one SQLite page cache. Pooling=False makes a closed connection really
        // close instead of going back to a pool.
        var connectionString = $"Data Source={dbPath};Mode=ReadWriteCreate;Cache=Shared;Pooling=False";

        // ---------------------------------------------------------------
        // Interceptor de auditoria — singleton para reuse entre pools
        // ---------------------------------------------------------------
        services.AddSingleton<AuditingSaveChangesInterceptor>();

        // ---------------------------------------------------------------
        // Sessão do usuário logado (escopo = processo)
        // ---------------------------------------------------------------
        services.AddSingleton<SessionManager>(sp =>
        {
            // The factory runs only once, on the first resolution of the singleton.
            // EnsureDatabaseReadyAsync resolves it before any database work, so this happens
            // first.
            var manager = new SessionManager();
            // Configure receives this exact instance before the container hands it to anyone.
            // Because the factory runs once, Configure is also called once per container.
            SessionManager.Configure(manager);
            return manager;
        });

        // ---------------------------------------------------------------
        // DbContext Factory (singleton) — recomendado para desktop apps
        // em que threads paralelas (UI + work) competem por conexões SQLite
        // ---------------------------------------------------------------
        services.AddDbContextFactory<PdvDbContext>((sp, options) =>
        {
            // The factory and the scoped registration call UseSqlite with the same string, so
            // contexts from either path open the same database file.
            options.UseSqlite(connectionString);
            // The interceptor is taken from the container, so every context the factory builds
            // shares the single AuditingSaveChangesInterceptor instance registered above.
            options.AddInterceptors(
                sp.GetRequiredService<AuditingSaveChangesInterceptor>());
        }, lifetime: ServiceLifetime.Singleton);

        // ---------------------------------------------------------------
        // DbContext tradicional (scoped) — para código legado/serviços
        // ---------------------------------------------------------------
        services.AddDbContext<PdvDbContext>((sp, options) =>
        {
            // EF Core applies every options setup registered for the context, the factory's
            // included, to both paths; the auditing interceptor is therefore added there only, so
            // each change is audited once whichever path saved it.
            options.UseSqlite(connectionString);
        }, contextLifetime: ServiceLifetime.Scoped,
           optionsLifetime: ServiceLifetime.Scoped);

        // As a singleton, the same AuthSession instance is returned to every resolver for the life
        // of the container.
        services.AddSingleton<AuthSession>();
        // A transient registration yields a new instance on every resolution. Two resolutions
        // share only what the services themselves take from the container.
        services.AddTransient<IAuthService, AuthService>();
        services.AddTransient<IUserAdminService, UserAdminService>();
        services.AddTransient<IPasswordRecoveryService, PasswordRecoveryService>();
        services.AddTransient<ICompanyService, CompanyService>();
        services.AddTransient<IPermissionAdminService, PermissionAdminService>();
        services.AddTransient<IAuditService, AuditService>();

        // LicenseOptions is built with its parameterless constructor and registered as a
        // ready-made instance. The license client factory and the update service factory below
        // therefore read the same object.
        var licenseOptions = new LicenseOptions();
        services.AddSingleton(licenseOptions);
        // As a singleton, the update service factory receives the same fingerprint service as
        // every other resolver.
        services.AddSingleton<MachineFingerprintService>();
        // Verifier offline da assinatura Ed25519 do token de licença.
        // Singleton: a chave pública é carregada uma vez e mantida.
        services.AddSingleton<LicenseTokenVerifier>();

        // Fábrica do LicenseApiClient: usa HttpClient singleton com timeout
        // configurável.
        services.AddSingleton<LicenseApiClient>(sp =>
        {
            // The options are read inside the factory, so HttpTimeoutSecondsValue and ApiUrl are
            // taken once, when the client is first requested. A later change to the options object
            // does not reach this HttpClient or the URL already passed on.
            var opts = sp.GetRequiredService<LicenseOptions>();
            // Timeout bounds each request as a whole. For example, a value of 30 gives every call
            // 30 seconds before HttpClient cancels it with an exception.
            var http = new System.Net.Http.HttpClient
            {
                Timeout = TimeSpan.FromSeconds(opts.HttpTimeoutSecondsValue)
            };
            // Every request from this client carries an Accept header for JSON, so callers do not
            // have to set it.
            http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            // Because the registration is a singleton, this one HttpClient is kept for the life of
            // the container.
            return new LicenseApiClient(http, opts.ApiUrl);
        });
        services.AddTransient<ILicenseService, LicenseService>();

        // UpdateService é singleton: a mesma instância é compartilhada por
        // toda a aplicação.
        services.AddSingleton<IUpdateService>(sp =>
        {
            // HttpClient compartilhado para o download dos instaladores
            // (sem timeout).
            var http = new System.Net.Http.HttpClient
            {
                Timeout = System.Threading.Timeout.InfiniteTimeSpan
            };
            // InfiniteTimeSpan above removes HttpClient's default 100-second limit, which would
            // otherwise abort long installer downloads. The JSON Accept header is still sent on
            // every request.
            http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            // A singleton must not capture the scoped PdvDbContext, so the update service is given
            // the singleton context factory instead.
            return new UpdateService(
                http,
                sp.GetRequiredService<LicenseOptions>(),
                sp.GetRequiredService<IDbContextFactory<PdvDbContext>>(),
                sp.GetRequiredService<MachineFingerprintService>());
        });
        // From here to the end, every registration is transient except CepLookupService, which is
        // a singleton.
        services.AddTransient<ISystemParametersService, SystemParametersService>();
        services.AddTransient<IPriceTableService, PriceTableService>();
        services.AddTransient<IPromotionService, PromotionService>();
        services.AddTransient<IPricingService, PricingService>();
        services.AddTransient<IComandaService, ComandaService>();
        services.AddTransient<ICategoryService, CategoryService>();
        services.AddTransient<IProductService, ProductService>();
        services.AddTransient<ITaxProfileService, TaxProfileService>();
        services.AddTransient<ICustomerService, CustomerService>();
        services.AddTransient<ISupplierService, SupplierService>();
        services.AddTransient<IStockService, StockService>();
        services.AddTransient<IProductionService, ProductionService>();
        services.AddTransient<ICashRegisterService, CashRegisterService>();
        services.AddTransient<ISaleService, SaleService>();
        services.AddTransient<IPurchaseService, PurchaseService>();
        services.AddTransient<IFinanceService, FinanceService>();
        services.AddTransient<IReportService, ReportService>();
        services.AddTransient<IPaymentMethodService, PaymentMethodService>();
        // Integrações com maquininhas de cartão
        services.AddTransient<IPaymentTerminalService, PdvHibrido.Infrastructure.Integrations.PagBank.PagBankTerminalService>();
        services.AddTransient<IMercadoPagoPointService, PdvHibrido.Infrastructure.Integrations.MercadoPago.MercadoPagoPointService>();
        services.AddTransient<IReceiptSettingsService, ReceiptSettingsService>();
        services.AddTransient<IShelfLabelSettingsService, ShelfLabelSettingsService>();
        // Singleton lifetime means one lookup instance is reused for every request in the process,
        // together with any state it keeps.
        services.AddSingleton<ICepLookupService, CepLookupService>();

        services.AddTransient<ICardTerminalGateway, CardTerminalGateway>();
        services.AddTransient<PdvHibrido.Core.Fiscal.IFiscalService, FocusNfeService>();

        // Nothing above touches the database file. The file is only opened once a context actually
        // runs a command, as EnsureDatabaseReadyAsync does.
        return services;
    }

    /// <summary>
    /// Cria o banco localmente se ele não existir, ajusta o schema e grava
    /// os dados iniciais.
    /// </summary>
    public static async Task EnsureDatabaseReadyAsync(this IServiceProvider services)
    {
        // Resolve o SessionManager para que o singleton seja criado e configurado.
        services.GetRequiredService<SessionManager>();

        // An async scope is used so the scoped context is disposed asynchronously when the method
        // returns.
        await using var scope = services.CreateAsyncScope();
        // This context comes from the scoped registration, not the factory. Every step below
        // shares this single context and its change tracker.
        var db = scope.ServiceProvider.GetRequiredService<PdvDbContext>();

        // Order matters here. The schema has to exist before any seeder writes rows, and the admin
        // seed needs the users table with its UpdatedAt column.
        await EnsureSchemaAsync(db);
        await SeedAdminAsync(db);
        // Each remaining step receives the same context once the schema step has finished. Nothing
        // here catches exceptions, so a failure in one seeder stops the ones after it.
        await SecuritySeeder.SeedAsync(db);
        await CustomerService.EnsureConsumidorFinalAsync(db);
        await BakerySeeder.SeedAsync(db);
    }

    /// <summary>
    /// Garante o schema do banco local para a versão corrente. Combina:
    ///   1. EnsureCreated(): cria o schema completo quando o banco
    ///      está vazio (primeira execução).
    ///   2. CREATE TABLE IF NOT EXISTS: idempotente — cria tabelas que
    ///      vieram na versão mais nova mas que o banco ainda não tem
    ///      (ex.: instalação antiga atualizada por xcopy).
    ///   3. ALTER TABLE ADD COLUMN quando a coluna não existe: idempotente —
    ///      adiciona colunas novas em tabelas antigas (ex.: users.updated_at).
    ///   4. INSERT default para AppMeta.schema_version se ausente.
    ///   5. Se a versão registrada no banco local for diferente da corrente,
    ///      atualiza o registro.
    /// </summary>
    private static async Task EnsureSchemaAsync(PdvDbContext db)
    {
        // Cria o schema completo se for primeira execução
        await db.Database.EnsureCreatedAsync();

        // Garante que SQLite está em modo WAL + timeout de busy para
        // evitar bloqueios sob concorrência
        // (escrita no background thread + leitura na UI thread).
        await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;");
        // journal_mode=WAL is recorded in the database file, so it stays in effect for connections
        // opened later. busy_timeout makes a connection wait up to 5000 ms on a locked database
        // before it reports busy.
        await db.Database.ExecuteSqlRawAsync("PRAGMA busy_timeout=5000;");

        // ---------------------------------------------------------------
        // Shim 1: tabela "users" — cria se ausente e garante as colunas
        // UpdatedAt e DeletedAt.
        // ---------------------------------------------------------------
        if (!await TableExistsAsync(db, "users"))
        {
            // Instalação antiga SEM a tabela users: cria manualmente.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""users"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_users"" PRIMARY KEY AUTOINCREMENT,
    ""Name"" TEXT NOT NULL,
    ""Email"" TEXT NOT NULL,
    ""PasswordHash"" TEXT NOT NULL,
    ""Role"" INTEGER NOT NULL,
    ""Status"" INTEGER NOT NULL,
    ""CreatedAt"" TEXT NOT NULL,
    ""UpdatedAt"" TEXT NOT NULL,
    ""LastLoginAt"" TEXT NULL,
    ""DeletedAt"" TEXT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_users_Email"" ON ""users"" (""Email"");");
        }

        // This runs whether or not the table was just created. On a table made by the block above,
        // both columns already exist, so it does nothing.
        await EnsureUserColumnsAsync(db);

        // ---------------------------------------------------------------
        // Shim 2: tabelas app_meta e license_cache podem não existir
        // em bancos antigos.
        // ---------------------------------------------------------------
        if (!await TableExistsAsync(db, "app_meta"))
        {
            // app_meta has to exist before the schema_version lookup at the end of this method,
            // because that lookup queries it through EF.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""app_meta"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_app_meta"" PRIMARY KEY AUTOINCREMENT,
    ""Key"" TEXT NOT NULL,
    ""Value"" TEXT NOT NULL,
    ""UpdatedAt"" TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_app_meta_Key"" ON ""app_meta"" (""Key"");");
        }

        if (!await TableExistsAsync(db, "license_cache"))
        {
            // Id is a plain INTEGER PRIMARY KEY without AUTOINCREMENT, so a row takes whatever id
            // is written. LicenseToken is already included here; EnsureLicenseTokenSchemaAsync
            // adds it only to tables created before it existed.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""license_cache"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_license_cache"" PRIMARY KEY,
    ""LicenseKey"" TEXT NOT NULL,
    ""Status"" TEXT NOT NULL,
    ""ExpiresAt"" TEXT NULL,
    ""LastValidation"" TEXT NULL,
    ""OfflineToleranceDays"" INTEGER NOT NULL,
    ""Token"" TEXT NULL,
    ""MachineFingerprint"" TEXT NOT NULL,
    ""HashSignature"" TEXT NOT NULL,
    ""LicenseToken"" TEXT NULL
);");
        }

        // ---------------------------------------------------------------
        // Shim 3: tabelas categories e products (módulo Catálogo)
        // Banco antigo (pré-Catálogo) não tem essas tabelas → criamos.
        // ---------------------------------------------------------------
        if (!await TableExistsAsync(db, "categories"))
        {
            // Name and Slug are each unique, so two categories cannot share a name even with
            // different slugs. SQLite compares these TEXT values case-sensitively by default.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""categories"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_categories"" PRIMARY KEY AUTOINCREMENT,
    ""Name"" TEXT NOT NULL,
    ""Slug"" TEXT NOT NULL,
    ""Active"" INTEGER NOT NULL,
    ""CreatedAt"" TEXT NOT NULL,
    ""UpdatedAt"" TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_categories_Name"" ON ""categories"" (""Name"");
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_categories_Slug"" ON ""categories"" (""Slug"");");
        }

        if (!await TableExistsAsync(db, "products"))
        {
            // Prices and stock quantities are TEXT, which is how the EF Core SQLite provider
            // stores decimals. The fiscal columns carry the same defaults that
            // EnsureFiscalColumnsAsync uses. The category link is declared ON DELETE RESTRICT.
            // InternalCode is unique, but Barcode has only a plain index, so several products may
            // share one barcode.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""products"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_products"" PRIMARY KEY AUTOINCREMENT,
    ""CategoryId"" INTEGER NOT NULL,
    ""InternalCode"" TEXT NOT NULL,
    ""Barcode"" TEXT NULL,
    ""Description"" TEXT NOT NULL,
    ""ShortDescription"" TEXT NULL,
    ""CostPrice"" TEXT NOT NULL,
    ""SalePrice"" TEXT NOT NULL,
    ""StockQuantity"" TEXT NOT NULL,
    ""MinimumStock"" TEXT NOT NULL,
    ""UnitType"" TEXT NOT NULL,
    ""SoldByWeight"" INTEGER NOT NULL,
    ""Active"" INTEGER NOT NULL,
    ""Ncm"" TEXT NULL,
    ""Cest"" TEXT NULL,
    ""FiscalOrigin"" INTEGER NOT NULL DEFAULT 0,
    ""Cfop"" TEXT NULL,
    ""IcmsCst"" TEXT NULL,
    ""IcmsCsosn"" TEXT NULL,
    ""IcmsRate"" TEXT NOT NULL DEFAULT '0',
    ""PisCst"" TEXT NULL,
    ""PisRate"" TEXT NOT NULL DEFAULT '0',
    ""CofinsCst"" TEXT NULL,
    ""CofinsRate"" TEXT NOT NULL DEFAULT '0',
    ""FiscalReady"" INTEGER NOT NULL DEFAULT 0,
    ""CreatedAt"" TEXT NOT NULL,
    ""UpdatedAt"" TEXT NOT NULL,
    ""DeletedAt"" TEXT NULL,
    CONSTRAINT ""FK_products_categories_CategoryId"" FOREIGN KEY (""CategoryId"") REFERENCES ""categories"" (""Id"") ON DELETE RESTRICT
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_products_InternalCode"" ON ""products"" (""InternalCode"");
CREATE INDEX IF NOT EXISTS ""IX_products_Barcode"" ON ""products"" (""Barcode"");");
        }

        if (!await TableExistsAsync(db, "customers"))
        {
            // Codigo has a unique index separate from the autoincrement Id, so each customer
            // number can appear only once. PaymentTermDays, IsFinalConsumer and IsTaxpayer are not
            // listed here; EnsureBakeryColumnsAsync adds them afterwards.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""customers"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_customers"" PRIMARY KEY AUTOINCREMENT,
    ""Codigo"" INTEGER NOT NULL,
    ""Nome"" TEXT NOT NULL,
    ""CpfCnpj"" TEXT NULL,
    ""Telefone"" TEXT NULL,
    ""Email"" TEXT NULL,
    ""Cep"" TEXT NULL,
    ""Endereco"" TEXT NULL,
    ""Numero"" TEXT NULL,
    ""Bairro"" TEXT NULL,
    ""Cidade"" TEXT NULL,
    ""Estado"" TEXT NULL,
    ""LimiteCredito"" TEXT NOT NULL,
    ""Observacoes"" TEXT NULL,
    ""Ativo"" INTEGER NOT NULL,
    ""CreatedAt"" TEXT NOT NULL,
    ""UpdatedAt"" TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_customers_Codigo"" ON ""customers"" (""Codigo"");");
        }

        if (!await TableExistsAsync(db, "suppliers"))
        {
            // Suppliers have no unique column besides Id, so the table accepts repeated names or
            // documents.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""suppliers"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_suppliers"" PRIMARY KEY AUTOINCREMENT,
    ""RazaoSocial"" TEXT NOT NULL,
    ""NomeFantasia"" TEXT NULL,
    ""CpfCnpj"" TEXT NULL,
    ""Telefone"" TEXT NULL,
    ""Email"" TEXT NULL,
    ""Cep"" TEXT NULL,
    ""Endereco"" TEXT NULL,
    ""Numero"" TEXT NULL,
    ""Bairro"" TEXT NULL,
    ""Cidade"" TEXT NULL,
    ""Estado"" TEXT NULL,
    ""Observacoes"" TEXT NULL,
    ""Ativo"" INTEGER NOT NULL,
    ""CreatedAt"" TEXT NOT NULL,
    ""UpdatedAt"" TEXT NOT NULL
);");
        }

        if (!await TableExistsAsync(db, "stock_movements"))
        {
            // PreviousStock and CurrentStock hold the balance before and after each movement as
            // decimal text. UserId is declared SET NULL, so removing a user keeps the history
            // rows. Both composite indexes end in CreatedAt. ReasonId and ReferenceSaleId are
            // added later by the bakery shim.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""stock_movements"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_stock_movements"" PRIMARY KEY AUTOINCREMENT,
    ""ProductId"" INTEGER NOT NULL,
    ""UserId"" INTEGER NULL,
    ""MovementType"" TEXT NOT NULL,
    ""Quantity"" TEXT NOT NULL,
    ""PreviousStock"" TEXT NOT NULL,
    ""CurrentStock"" TEXT NOT NULL,
    ""Observation"" TEXT NULL,
    ""CreatedAt"" TEXT NOT NULL,
    CONSTRAINT ""FK_stock_movements_products_ProductId"" FOREIGN KEY (""ProductId"") REFERENCES ""products"" (""Id"") ON DELETE RESTRICT,
    CONSTRAINT ""FK_stock_movements_users_UserId"" FOREIGN KEY (""UserId"") REFERENCES ""users"" (""Id"") ON DELETE SET NULL
);
CREATE INDEX IF NOT EXISTS ""IX_stock_movements_ProductId_CreatedAt"" ON ""stock_movements"" (""ProductId"", ""CreatedAt"");
CREATE INDEX IF NOT EXISTS ""IX_stock_movements_MovementType_CreatedAt"" ON ""stock_movements"" (""MovementType"", ""CreatedAt"");");
        }

        if (!await TableExistsAsync(db, "cash_registers"))
        {
            // Status is an integer enum, and the (UserId, Status) index covers a lookup of one
            // user's registers in a given status. Only OpeningAmount is required; the closing
            // amounts and Difference are nullable.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""cash_registers"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_cash_registers"" PRIMARY KEY AUTOINCREMENT,
    ""UserId"" INTEGER NOT NULL,
    ""OpenedAt"" TEXT NOT NULL,
    ""ClosedAt"" TEXT NULL,
    ""OpeningAmount"" TEXT NOT NULL,
    ""ClosingAmountReported"" TEXT NULL,
    ""ClosingAmountSystem"" TEXT NULL,
    ""Difference"" TEXT NULL,
    ""Status"" INTEGER NOT NULL,
    ""Notes"" TEXT NULL,
    CONSTRAINT ""FK_cash_registers_users_UserId"" FOREIGN KEY (""UserId"") REFERENCES ""users"" (""Id"") ON DELETE RESTRICT
);
CREATE INDEX IF NOT EXISTS ""IX_cash_registers_UserId_Status"" ON ""cash_registers"" (""UserId"", ""Status"");");
        }

        if (!await TableExistsAsync(db, "cash_movements"))
        {
            // Movements are declared to cascade with their cash register, while the user link is
            // declared RESTRICT. ReferenceId is a bare integer with no foreign key, so the table
            // does not tie it to any other table.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""cash_movements"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_cash_movements"" PRIMARY KEY AUTOINCREMENT,
    ""CashRegisterId"" INTEGER NOT NULL,
    ""UserId"" INTEGER NOT NULL,
    ""Type"" INTEGER NOT NULL,
    ""Amount"" TEXT NOT NULL,
    ""Description"" TEXT NULL,
    ""ReferenceId"" INTEGER NULL,
    ""CreatedAt"" TEXT NOT NULL,
    CONSTRAINT ""FK_cash_movements_cash_registers_CashRegisterId"" FOREIGN KEY (""CashRegisterId"") REFERENCES ""cash_registers"" (""Id"") ON DELETE CASCADE,
    CONSTRAINT ""FK_cash_movements_users_UserId"" FOREIGN KEY (""UserId"") REFERENCES ""users"" (""Id"") ON DELETE RESTRICT
);
CREATE INDEX IF NOT EXISTS ""IX_cash_movements_CashRegisterId"" ON ""cash_movements"" (""CashRegisterId"");");
        }

        if (!await TableExistsAsync(db, "sales"))
        {
            // SaleNumber is unique. CashRegisterId and CustomerId are nullable and declared SET
            // NULL, so the sale row stays if the register or customer goes; the seller link is
            // declared RESTRICT. ComandaId and the cancellation columns are added later by their
            // own shims.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""sales"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_sales"" PRIMARY KEY AUTOINCREMENT,
    ""CashRegisterId"" INTEGER NULL,
    ""SaleNumber"" TEXT NOT NULL,
    ""SellerUserId"" INTEGER NOT NULL,
    ""CustomerId"" INTEGER NULL,
    ""SoldAt"" TEXT NOT NULL,
    ""SubtotalAmount"" TEXT NOT NULL,
    ""DiscountAmount"" TEXT NOT NULL,
    ""TotalAmount"" TEXT NOT NULL,
    ""PaymentTotal"" TEXT NOT NULL,
    ""ChangeAmount"" TEXT NOT NULL,
    ""Status"" INTEGER NOT NULL,
    ""DeletedAt"" TEXT NULL,
    CONSTRAINT ""FK_sales_cash_registers_CashRegisterId"" FOREIGN KEY (""CashRegisterId"") REFERENCES ""cash_registers"" (""Id"") ON DELETE SET NULL,
    CONSTRAINT ""FK_sales_users_SellerUserId"" FOREIGN KEY (""SellerUserId"") REFERENCES ""users"" (""Id"") ON DELETE RESTRICT,
    CONSTRAINT ""FK_sales_customers_CustomerId"" FOREIGN KEY (""CustomerId"") REFERENCES ""customers"" (""Id"") ON DELETE SET NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_sales_SaleNumber"" ON ""sales"" (""SaleNumber"");
CREATE INDEX IF NOT EXISTS ""IX_sales_CashRegisterId"" ON ""sales"" (""CashRegisterId"");");
        }

        if (!await TableExistsAsync(db, "sale_items"))
        {
            // The unique (SaleId, ProductId) index allows each product only once per sale.
            // Inserting a second line for the same product fails, so a repeated product must be
            // merged into one row's Quantity.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""sale_items"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_sale_items"" PRIMARY KEY AUTOINCREMENT,
    ""SaleId"" INTEGER NOT NULL,
    ""ProductId"" INTEGER NOT NULL,
    ""Quantity"" TEXT NOT NULL,
    ""UnitPrice"" TEXT NOT NULL,
    ""DiscountAmount"" TEXT NOT NULL,
    ""TotalAmount"" TEXT NOT NULL,
    CONSTRAINT ""FK_sale_items_sales_SaleId"" FOREIGN KEY (""SaleId"") REFERENCES ""sales"" (""Id"") ON DELETE CASCADE,
    CONSTRAINT ""FK_sale_items_products_ProductId"" FOREIGN KEY (""ProductId"") REFERENCES ""products"" (""Id"") ON DELETE RESTRICT
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_sale_items_SaleId_ProductId"" ON ""sale_items"" (""SaleId"", ""ProductId"");");
        }

        if (!await TableExistsAsync(db, "payments"))
        {
            // A sale may have several payment rows. PaymentMethodId, MethodName and the two fee
            // columns come later from EnsurePaymentMethodSchemaAsync.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""payments"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_payments"" PRIMARY KEY AUTOINCREMENT,
    ""SaleId"" INTEGER NOT NULL,
    ""Method"" INTEGER NOT NULL,
    ""Amount"" TEXT NOT NULL,
    ""ExternalReference"" TEXT NULL,
    ""PaidAt"" TEXT NOT NULL,
    CONSTRAINT ""FK_payments_sales_SaleId"" FOREIGN KEY (""SaleId"") REFERENCES ""sales"" (""Id"") ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS ""IX_payments_SaleId"" ON ""payments"" (""SaleId"");");
        }

        if (!await TableExistsAsync(db, "purchase_orders"))
        {
            // Number is unique. Both the supplier and the user links are declared RESTRICT.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""purchase_orders"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_purchase_orders"" PRIMARY KEY AUTOINCREMENT,
    ""Number"" TEXT NOT NULL,
    ""SupplierId"" INTEGER NOT NULL,
    ""UserId"" INTEGER NOT NULL,
    ""OrderedAt"" TEXT NOT NULL,
    ""ExpectedAt"" TEXT NULL,
    ""Status"" INTEGER NOT NULL,
    ""Subtotal"" TEXT NOT NULL,
    ""Discount"" TEXT NOT NULL,
    ""Total"" TEXT NOT NULL,
    ""Notes"" TEXT NULL,
    ""CreatedAt"" TEXT NOT NULL,
    ""UpdatedAt"" TEXT NOT NULL,
    CONSTRAINT ""FK_purchase_orders_suppliers_SupplierId"" FOREIGN KEY (""SupplierId"") REFERENCES ""suppliers"" (""Id"") ON DELETE RESTRICT,
    CONSTRAINT ""FK_purchase_orders_users_UserId"" FOREIGN KEY (""UserId"") REFERENCES ""users"" (""Id"") ON DELETE RESTRICT
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_purchase_orders_Number"" ON ""purchase_orders"" (""Number"");");
        }

        if (!await TableExistsAsync(db, "purchase_order_items"))
        {
            // Unlike sale_items, there is no unique pair index here, so a product may appear on
            // several lines of one order. Items are declared to cascade with their order.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""purchase_order_items"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_purchase_order_items"" PRIMARY KEY AUTOINCREMENT,
    ""PurchaseOrderId"" INTEGER NOT NULL,
    ""ProductId"" INTEGER NOT NULL,
    ""Quantity"" TEXT NOT NULL,
    ""UnitCost"" TEXT NOT NULL,
    ""Subtotal"" TEXT NOT NULL,
    ""QuantityReceived"" TEXT NOT NULL,
    CONSTRAINT ""FK_purchase_order_items_purchase_orders_PurchaseOrderId"" FOREIGN KEY (""PurchaseOrderId"") REFERENCES ""purchase_orders"" (""Id"") ON DELETE CASCADE,
    CONSTRAINT ""FK_purchase_order_items_products_ProductId"" FOREIGN KEY (""ProductId"") REFERENCES ""products"" (""Id"") ON DELETE RESTRICT
);
CREATE INDEX IF NOT EXISTS ""IX_purchase_order_items_PurchaseOrderId"" ON ""purchase_order_items"" (""PurchaseOrderId"");");
        }

        if (!await TableExistsAsync(db, "goods_receipts"))
        {
            // PurchaseOrderId is nullable, so a receipt can be entered without an order, and that
            // link is declared SET NULL. Number is unique.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""goods_receipts"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_goods_receipts"" PRIMARY KEY AUTOINCREMENT,
    ""Number"" TEXT NOT NULL,
    ""SupplierId"" INTEGER NOT NULL,
    ""PurchaseOrderId"" INTEGER NULL,
    ""UserId"" INTEGER NOT NULL,
    ""ReceivedAt"" TEXT NOT NULL,
    ""TotalAmount"" TEXT NOT NULL,
    ""Notes"" TEXT NULL,
    ""CreatedAt"" TEXT NOT NULL,
    CONSTRAINT ""FK_goods_receipts_suppliers_SupplierId"" FOREIGN KEY (""SupplierId"") REFERENCES ""suppliers"" (""Id"") ON DELETE RESTRICT,
    CONSTRAINT ""FK_goods_receipts_purchase_orders_PurchaseOrderId"" FOREIGN KEY (""PurchaseOrderId"") REFERENCES ""purchase_orders"" (""Id"") ON DELETE SET NULL,
    CONSTRAINT ""FK_goods_receipts_users_UserId"" FOREIGN KEY (""UserId"") REFERENCES ""users"" (""Id"") ON DELETE RESTRICT
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_goods_receipts_Number"" ON ""goods_receipts"" (""Number"");");
        }

        if (!await TableExistsAsync(db, "goods_receipt_items"))
        {
            // PreviousCost and NewCost are stored on each line next to UnitCost.
            // PurchaseOrderItemId is a plain nullable integer with no foreign key declared.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""goods_receipt_items"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_goods_receipt_items"" PRIMARY KEY AUTOINCREMENT,
    ""GoodsReceiptId"" INTEGER NOT NULL,
    ""ProductId"" INTEGER NOT NULL,
    ""PurchaseOrderItemId"" INTEGER NULL,
    ""Quantity"" TEXT NOT NULL,
    ""UnitCost"" TEXT NOT NULL,
    ""PreviousCost"" TEXT NOT NULL,
    ""NewCost"" TEXT NOT NULL,
    ""Subtotal"" TEXT NOT NULL,
    CONSTRAINT ""FK_goods_receipt_items_goods_receipts_GoodsReceiptId"" FOREIGN KEY (""GoodsReceiptId"") REFERENCES ""goods_receipts"" (""Id"") ON DELETE CASCADE,
    CONSTRAINT ""FK_goods_receipt_items_products_ProductId"" FOREIGN KEY (""ProductId"") REFERENCES ""products"" (""Id"") ON DELETE RESTRICT
);
CREATE INDEX IF NOT EXISTS ""IX_goods_receipt_items_GoodsReceiptId"" ON ""goods_receipt_items"" (""GoodsReceiptId"");");
        }

        if (!await TableExistsAsync(db, "payables"))
        {
            // Number is unique. OpenAmount is kept as its own column beside OriginalAmount, and
            // the supplier link is declared RESTRICT.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""payables"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_payables"" PRIMARY KEY AUTOINCREMENT,
    ""Number"" TEXT NOT NULL,
    ""SupplierId"" INTEGER NOT NULL,
    ""Description"" TEXT NOT NULL,
    ""IssueDate"" TEXT NOT NULL,
    ""DueDate"" TEXT NOT NULL,
    ""OriginalAmount"" TEXT NOT NULL,
    ""OpenAmount"" TEXT NOT NULL,
    ""Status"" INTEGER NOT NULL,
    ""ExpectedMethod"" INTEGER NULL,
    ""Notes"" TEXT NULL,
    ""CreatedAt"" TEXT NOT NULL,
    ""UpdatedAt"" TEXT NOT NULL,
    CONSTRAINT ""FK_payables_suppliers_SupplierId"" FOREIGN KEY (""SupplierId"") REFERENCES ""suppliers"" (""Id"") ON DELETE RESTRICT
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_payables_Number"" ON ""payables"" (""Number"");");
        }

        if (!await TableExistsAsync(db, "receivables"))
        {
            // CustomerId is required and declared RESTRICT, while SaleId is optional and declared
            // SET NULL. Number is unique.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""receivables"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_receivables"" PRIMARY KEY AUTOINCREMENT,
    ""Number"" TEXT NOT NULL,
    ""CustomerId"" INTEGER NOT NULL,
    ""SaleId"" INTEGER NULL,
    ""Description"" TEXT NOT NULL,
    ""IssueDate"" TEXT NOT NULL,
    ""DueDate"" TEXT NOT NULL,
    ""OriginalAmount"" TEXT NOT NULL,
    ""OpenAmount"" TEXT NOT NULL,
    ""Status"" INTEGER NOT NULL,
    ""ExpectedMethod"" INTEGER NULL,
    ""Notes"" TEXT NULL,
    ""CreatedAt"" TEXT NOT NULL,
    ""UpdatedAt"" TEXT NOT NULL,
    CONSTRAINT ""FK_receivables_customers_CustomerId"" FOREIGN KEY (""CustomerId"") REFERENCES ""customers"" (""Id"") ON DELETE RESTRICT,
    CONSTRAINT ""FK_receivables_sales_SaleId"" FOREIGN KEY (""SaleId"") REFERENCES ""sales"" (""Id"") ON DELETE SET NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_receivables_Number"" ON ""receivables"" (""Number"");");
        }

        if (!await TableExistsAsync(db, "financial_settlements"))
        {
            // PayableId and ReceivableId are both nullable, and no CHECK constraint ties either of
            // them to Type. Each link is declared to cascade with its parent, and UserId is
            // declared SET NULL.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""financial_settlements"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_financial_settlements"" PRIMARY KEY AUTOINCREMENT,
    ""Type"" INTEGER NOT NULL,
    ""PayableId"" INTEGER NULL,
    ""ReceivableId"" INTEGER NULL,
    ""SettledAt"" TEXT NOT NULL,
    ""Amount"" TEXT NOT NULL,
    ""Method"" INTEGER NOT NULL,
    ""Notes"" TEXT NULL,
    ""UserId"" INTEGER NULL,
    ""CreatedAt"" TEXT NOT NULL,
    CONSTRAINT ""FK_financial_settlements_payables_PayableId"" FOREIGN KEY (""PayableId"") REFERENCES ""payables"" (""Id"") ON DELETE CASCADE,
    CONSTRAINT ""FK_financial_settlements_receivables_ReceivableId"" FOREIGN KEY (""ReceivableId"") REFERENCES ""receivables"" (""Id"") ON DELETE CASCADE,
    CONSTRAINT ""FK_financial_settlements_users_UserId"" FOREIGN KEY (""UserId"") REFERENCES ""users"" (""Id"") ON DELETE SET NULL
);");
        }

        // ---------------------------------------------------------------
        // Shim módulo de Segurança: roles, permissions, user_roles,
        // role_permissions, companies e audit_logs.
        // ---------------------------------------------------------------
        await EnsureSecurityTablesAsync(db);

        // ---------------------------------------------------------------
        // Shim campos fiscais: adiciona novas colunas em products e
        // companies.
        // ---------------------------------------------------------------
        await EnsureFiscalColumnsAsync(db);

        // ---------------------------------------------------------------
        // Shim módulo PDV-Padaria: unidade de compra/fatiamento, embalagem
        // do fornecedor, múltiplo de venda, validade, tabelas de motivos
        // de movimento e receitas.
        // ---------------------------------------------------------------
        await EnsureBakeryColumnsAsync(db);

        // ---------------------------------------------------------------
        // Shim de precificação: insumos não vendáveis, flags fiscal/comercial,
        // modo de precificação (custo/tabela) e tabelas de preço.
        // ---------------------------------------------------------------
        await EnsurePricingSchemaAsync(db);

        // ---------------------------------------------------------------
        // Shim Comandas / Mesas.
        // ---------------------------------------------------------------
        await EnsureComandaSchemaAsync(db);

        // Meios de pagamento + taxa (cartão).
        await EnsurePaymentMethodSchemaAsync(db);

        // Histórico de transações na maquininha de cartão.
        await EnsureIntegrationSchemaAsync(db);

        // Cancelamento de venda (colunas + reversão de estoque/financeiro).
        await EnsureSaleCancelSchemaAsync(db);

        // Custo de produção registrado no lote.
        await EnsureProductionCostSchemaAsync(db);

        // NFC-e via Focus NFe (tabela fiscal_documents)
        await EnsureFiscalDocumentSchemaAsync(db);

        // Token assinado de licença (cache offline resiliente)
        await EnsureLicenseTokenSchemaAsync(db);

        // ---------------------------------------------------------------
        // Atualiza/salva AppMeta.schema_version
        // ---------------------------------------------------------------
        var meta = await db.AppMeta
            .FirstOrDefaultAsync(x => x.Key == "schema_version");

        // The lookup just above depends on app_meta, which Shim 2 creates on older databases. When
        // there is no schema_version row, both keys are added together, so installed_at is written
        // only on that pass.
        if (meta is null)
        {
            db.AppMeta.Add(new AppMeta
            {
                Key = "schema_version",
                Value = CurrentSchemaVersion,
                UpdatedAt = DateTimeOffset.Now
            });
            // The round-trip "o" format keeps the local offset that DateTimeOffset.Now carries.
            db.AppMeta.Add(new AppMeta
            {
                Key = "installed_at",
                Value = DateTimeOffset.Now.ToString("o"),
                UpdatedAt = DateTimeOffset.Now
            });
            // A single SaveChangesAsync writes both new rows.
            await db.SaveChangesAsync();
        }
        else if (meta.Value != CurrentSchemaVersion)
        {
            // Atualiza versão registrada para refletir o schema actual
            meta.Value = CurrentSchemaVersion;
            // The comparison is plain string inequality, not a numeric one, so a stored "21" and a
            // stored "23" are both replaced with the current value. Only the version row changes;
            // installed_at is left as it was.
            meta.UpdatedAt = DateTimeOffset.Now;
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Each security table is created only when sqlite_master lacks it. No columns are checked
    /// here, so a table that already exists in an older shape is left as it is.
    /// </summary>
    private static async Task EnsureSecurityTablesAsync(PdvDbContext db)
    {
        if (!await TableExistsAsync(db, "roles"))
        {
            // Code is unique. DeletedAt is nullable, so a role row can carry a deletion time while
            // it stays in the table.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""roles"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_roles"" PRIMARY KEY AUTOINCREMENT,
    ""Code"" TEXT NOT NULL,
    ""Name"" TEXT NOT NULL,
    ""Description"" TEXT NULL,
    ""IsSystem"" INTEGER NOT NULL,
    ""IsActive"" INTEGER NOT NULL,
    ""CreatedAt"" TEXT NOT NULL,
    ""UpdatedAt"" TEXT NOT NULL,
    ""DeletedAt"" TEXT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_roles_Code"" ON ""roles"" (""Code"");");
        }

        if (!await TableExistsAsync(db, "permissions"))
        {
            // Code is the only unique column. Module and Name are plain required text.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""permissions"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_permissions"" PRIMARY KEY AUTOINCREMENT,
    ""Code"" TEXT NOT NULL,
    ""Module"" TEXT NOT NULL,
    ""Name"" TEXT NOT NULL,
    ""Description"" TEXT NULL,
    ""IsActive"" INTEGER NOT NULL,
    ""CreatedAt"" TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_permissions_Code"" ON ""permissions"" (""Code"");");
        }

        if (!await TableExistsAsync(db, "role_permissions"))
        {
            // The composite primary key (RoleId, PermissionId) stops the same permission from
            // being granted twice to one role. Both links are declared to cascade.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""role_permissions"" (
    ""RoleId"" INTEGER NOT NULL,
    ""PermissionId"" INTEGER NOT NULL,
    ""GrantedAt"" TEXT NOT NULL,
    CONSTRAINT ""PK_role_permissions"" PRIMARY KEY (""RoleId"", ""PermissionId""),
    CONSTRAINT ""FK_role_permissions_roles_RoleId"" FOREIGN KEY (""RoleId"") REFERENCES ""roles"" (""Id"") ON DELETE CASCADE,
    CONSTRAINT ""FK_role_permissions_permissions_PermissionId"" FOREIGN KEY (""PermissionId"") REFERENCES ""permissions"" (""Id"") ON DELETE CASCADE
);");
        }

        if (!await TableExistsAsync(db, "user_roles"))
        {
            // The user link is declared to cascade but the role link is declared RESTRICT. A role
            // still assigned to someone is therefore held by this table while the constraint is
            // enforced.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""user_roles"" (
    ""UserId"" INTEGER NOT NULL,
    ""RoleId"" INTEGER NOT NULL,
    ""AssignedAt"" TEXT NOT NULL,
    CONSTRAINT ""PK_user_roles"" PRIMARY KEY (""UserId"", ""RoleId""),
    CONSTRAINT ""FK_user_roles_users_UserId"" FOREIGN KEY (""UserId"") REFERENCES ""users"" (""Id"") ON DELETE CASCADE,
    CONSTRAINT ""FK_user_roles_roles_RoleId"" FOREIGN KEY (""RoleId"") REFERENCES ""roles"" (""Id"") ON DELETE RESTRICT
);");
        }

        if (!await TableExistsAsync(db, "companies"))
        {
            // Id is supplied rather than generated, since there is no AUTOINCREMENT. TaxRegime
            // defaults to 1 both here and in EnsureFiscalColumnsAsync, so new and upgraded tables
            // agree.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""companies"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_companies"" PRIMARY KEY,
    ""LegalName"" TEXT NOT NULL,
    ""TradeName"" TEXT NULL,
    ""Document"" TEXT NULL,
    ""Phone"" TEXT NULL,
    ""Email"" TEXT NULL,
    ""Address"" TEXT NULL,
    ""City"" TEXT NULL,
    ""State"" TEXT NULL,
    ""Zip"" TEXT NULL,
    ""StateRegistration"" TEXT NULL,
    ""MunicipalRegistration"" TEXT NULL,
    ""TaxRegime"" INTEGER NOT NULL DEFAULT 1,
    ""CreatedAt"" TEXT NOT NULL,
    ""UpdatedAt"" TEXT NOT NULL
);");
        }

        if (!await TableExistsAsync(db, "audit_logs"))
        {
            // There is no foreign key to users; UserId and UserName are stored as plain values, so
            // audit rows remain when a user row is removed. Old and new values are kept as JSON
            // text, and each of the three indexes ends in OccurredAt.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""audit_logs"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_audit_logs"" PRIMARY KEY AUTOINCREMENT,
    ""UserId"" INTEGER NULL,
    ""UserName"" TEXT NULL,
    ""OccurredAt"" TEXT NOT NULL,
    ""TableName"" TEXT NOT NULL,
    ""EntityId"" TEXT NULL,
    ""Action"" TEXT NOT NULL,
    ""OldValuesJson"" TEXT NULL,
    ""NewValuesJson"" TEXT NULL,
    ""PermissionCode"" TEXT NULL,
    ""CorrelationId"" TEXT NULL,
    ""MachineName"" TEXT NULL
);
CREATE INDEX IF NOT EXISTS ""IX_audit_logs_OccurredAt"" ON ""audit_logs"" (""OccurredAt"");
CREATE INDEX IF NOT EXISTS ""IX_audit_logs_UserId_OccurredAt"" ON ""audit_logs"" (""UserId"", ""OccurredAt"");
CREATE INDEX IF NOT EXISTS ""IX_audit_logs_TableName_OccurredAt"" ON ""audit_logs"" (""TableName"", ""OccurredAt"");");
        }
    }

    /// <summary>
    /// Garante que a tabela "users" tenha UpdatedAt e DeletedAt,
    /// independente de quando foi criada e da versão do app
    /// que a criou. Tentamos ADD COLUMN; se já existe, ignoramos o erro.
    /// </summary>
    private static async Task EnsureUserColumnsAsync(PdvDbContext db)
    {
        // Verifica se a coluna UpdatedAt existe; se não, adiciona
        if (!await ColumnExistsAsync(db, "users", "UpdatedAt"))
        {
            // SQLite only accepts ADD COLUMN with NOT NULL when a non-null default is given, hence
            // DEFAULT ''. Every existing row then holds '' until the UPDATE below copies CreatedAt
            // into it. Both statements share this try, so if the ALTER throws, the UPDATE is
            // skipped and the exception is discarded.
            try
            {
                await db.Database.ExecuteSqlRawAsync(
                    "ALTER TABLE \"users\" ADD COLUMN \"UpdatedAt\" TEXT NOT NULL DEFAULT '';");
                // Atualiza linhas existentes com CreatedAt como fallback
                await db.Database.ExecuteSqlRawAsync(
                    "UPDATE \"users\" SET \"UpdatedAt\" = \"CreatedAt\" WHERE \"UpdatedAt\" IS NULL OR \"UpdatedAt\" = '';");
            }
            catch { /* Garantia segura contra corrida: se já foi alterado em outra thread, ignora */ }
        }

        // DeletedAt is nullable, so no default or back-fill is needed, and existing rows read as
        // null.
        if (!await ColumnExistsAsync(db, "users", "DeletedAt"))
        {
            try
            {
                await db.Database.ExecuteSqlRawAsync(
                    "ALTER TABLE \"users\" ADD COLUMN \"DeletedAt\" TEXT NULL;");
            }
            catch { }
        }
    }

    /// <summary>
    /// Adiciona as colunas fiscais em products e companies se ausentes.
    /// </summary>
    private static async Task EnsureFiscalColumnsAsync(PdvDbContext db)
    {
        // Each call checks the column first, and the whole call is skipped when products or
        // companies does not exist. The defaults on the NOT NULL columns match the products CREATE
        // TABLE, so old rows get the same values on upgraded and newly created tables.
        await AddColumnIfMissingAsync(db, "products", "Ncm",
            "ALTER TABLE \"products\" ADD COLUMN \"Ncm\" TEXT NULL;");
        await AddColumnIfMissingAsync(db, "products", "Cest",
            "ALTER TABLE \"products\" ADD COLUMN \"Cest\" TEXT NULL;");
        await AddColumnIfMissingAsync(db, "products", "FiscalOrigin",
            "ALTER TABLE \"products\" ADD COLUMN \"FiscalOrigin\" INTEGER NOT NULL DEFAULT 0;");
        await AddColumnIfMissingAsync(db, "products", "Cfop",
            "ALTER TABLE \"products\" ADD COLUMN \"Cfop\" TEXT NULL;");
        await AddColumnIfMissingAsync(db, "products", "IcmsCst",
            "ALTER TABLE \"products\" ADD COLUMN \"IcmsCst\" TEXT NULL;");
        await AddColumnIfMissingAsync(db, "products", "IcmsCsosn",
            "ALTER TABLE \"products\" ADD COLUMN \"IcmsCsosn\" TEXT NULL;");
        await AddColumnIfMissingAsync(db, "products", "IcmsRate",
            "ALTER TABLE \"products\" ADD COLUMN \"IcmsRate\" TEXT NOT NULL DEFAULT '0';");
        await AddColumnIfMissingAsync(db, "products", "PisCst",
            "ALTER TABLE \"products\" ADD COLUMN \"PisCst\" TEXT NULL;");
        await AddColumnIfMissingAsync(db, "products", "PisRate",
            "ALTER TABLE \"products\" ADD COLUMN \"PisRate\" TEXT NOT NULL DEFAULT '0';");
        await AddColumnIfMissingAsync(db, "products", "CofinsCst",
            "ALTER TABLE \"products\" ADD COLUMN \"CofinsCst\" TEXT NULL;");
        await AddColumnIfMissingAsync(db, "products", "CofinsRate",
            "ALTER TABLE \"products\" ADD COLUMN \"CofinsRate\" TEXT NOT NULL DEFAULT '0';");
        await AddColumnIfMissingAsync(db, "products", "FiscalReady",
            "ALTER TABLE \"products\" ADD COLUMN \"FiscalReady\" INTEGER NOT NULL DEFAULT 0;");
        // companies is created by EnsureSecurityTablesAsync, which runs before this method, so
        // these three calls find the table on any database that gets this far.
        await AddColumnIfMissingAsync(db, "companies", "StateRegistration",
            "ALTER TABLE \"companies\" ADD COLUMN \"StateRegistration\" TEXT NULL;");
        await AddColumnIfMissingAsync(db, "companies", "MunicipalRegistration",
            "ALTER TABLE \"companies\" ADD COLUMN \"MunicipalRegistration\" TEXT NULL;");
        await AddColumnIfMissingAsync(db, "companies", "TaxRegime",
            "ALTER TABLE \"companies\" ADD COLUMN \"TaxRegime\" INTEGER NOT NULL DEFAULT 1;");
    }

    /// <summary>
    /// Shim do modo PDV-Padaria: campos em products/customers/stock_movements,
    /// tabelas tax_profiles, stock_reasons, recipes/recipe_items e
    /// production_batches.
    /// </summary>
    private static async Task EnsureBakeryColumnsAsync(PdvDbContext db)
    {
        // products
        await AddColumnIfMissingAsync(db, "products", "PurchaseUnit",
            "ALTER TABLE \"products\" ADD COLUMN \"PurchaseUnit\" TEXT NOT NULL DEFAULT 'UN';");
        // Rows that existed before these columns get UnitsPerPackage '1' and SaleMultiple '0' as
        // decimal text. PurchaseUnit, added just above, becomes 'UN'.
        await AddColumnIfMissingAsync(db, "products", "UnitsPerPackage",
            "ALTER TABLE \"products\" ADD COLUMN \"UnitsPerPackage\" TEXT NOT NULL DEFAULT '1';");
        await AddColumnIfMissingAsync(db, "products", "SaleMultiple",
            "ALTER TABLE \"products\" ADD COLUMN \"SaleMultiple\" TEXT NOT NULL DEFAULT '0';");
        // ShelfLifeDays is nullable, so existing products have no shelf life set.
        await AddColumnIfMissingAsync(db, "products", "ShelfLifeDays",
            "ALTER TABLE \"products\" ADD COLUMN \"ShelfLifeDays\" INTEGER NULL;");
        // TaxProfileId is a plain nullable integer. This ALTER declares no foreign key, and
        // tax_profiles is only created further down this method.
        await AddColumnIfMissingAsync(db, "products", "TaxProfileId",
            "ALTER TABLE \"products\" ADD COLUMN \"TaxProfileId\" INTEGER NULL;");

        // customers
        await AddColumnIfMissingAsync(db, "customers", "PaymentTermDays",
            "ALTER TABLE \"customers\" ADD COLUMN \"PaymentTermDays\" INTEGER NOT NULL DEFAULT 0;");
        // From these defaults, existing customers get IsFinalConsumer 1 and IsTaxpayer 0, and
        // PaymentTermDays, added just above, becomes 0.
        await AddColumnIfMissingAsync(db, "customers", "IsFinalConsumer",
            "ALTER TABLE \"customers\" ADD COLUMN \"IsFinalConsumer\" INTEGER NOT NULL DEFAULT 1;");
        await AddColumnIfMissingAsync(db, "customers", "IsTaxpayer",
            "ALTER TABLE \"customers\" ADD COLUMN \"IsTaxpayer\" INTEGER NOT NULL DEFAULT 0;");

        // stock_movements
        await AddColumnIfMissingAsync(db, "stock_movements", "ReasonId",
            "ALTER TABLE \"stock_movements\" ADD COLUMN \"ReasonId\" INTEGER NULL;");
        // Both stock_movements links added here are bare nullable integers without declared
        // foreign keys.
        await AddColumnIfMissingAsync(db, "stock_movements", "ReferenceSaleId",
            "ALTER TABLE \"stock_movements\" ADD COLUMN \"ReferenceSaleId\" INTEGER NULL;");

        // tax_profiles
        if (!await TableExistsAsync(db, "tax_profiles"))
        {
            // Code is unique. A profile holds two CFOP columns, one for consumers and one for
            // taxpayers, next to the same tax columns that products carry.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""tax_profiles"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_tax_profiles"" PRIMARY KEY AUTOINCREMENT,
    ""Code"" TEXT NOT NULL,
    ""Name"" TEXT NOT NULL,
    ""Ncm"" TEXT NULL,
    ""Cest"" TEXT NULL,
    ""FiscalOrigin"" INTEGER NOT NULL DEFAULT 0,
    ""CfopConsumer"" TEXT NULL,
    ""CfopTaxpayer"" TEXT NULL,
    ""IcmsCst"" TEXT NULL,
    ""IcmsCsosn"" TEXT NULL,
    ""IcmsRate"" TEXT NOT NULL DEFAULT '0',
    ""PisCst"" TEXT NULL,
    ""PisRate"" TEXT NOT NULL DEFAULT '0',
    ""CofinsCst"" TEXT NULL,
    ""CofinsRate"" TEXT NOT NULL DEFAULT '0',
    ""Active"" INTEGER NOT NULL DEFAULT 1,
    ""CreatedAt"" TEXT NOT NULL,
    ""UpdatedAt"" TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_tax_profiles_Code"" ON ""tax_profiles"" (""Code"");");
        }

        // stock_reasons
        if (!await TableExistsAsync(db, "stock_reasons"))
        {
            // Code is unique, and Kind is an integer enum with no default, so every insert must
            // supply it.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""stock_reasons"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_stock_reasons"" PRIMARY KEY AUTOINCREMENT,
    ""Code"" TEXT NOT NULL,
    ""Name"" TEXT NOT NULL,
    ""Kind"" INTEGER NOT NULL,
    ""Active"" INTEGER NOT NULL DEFAULT 1
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_stock_reasons_Code"" ON ""stock_reasons"" (""Code"");");
        }

        // recipes
        if (!await TableExistsAsync(db, "recipes"))
        {
            // The unique FinishedProductId index allows one recipe per finished product, so
            // inserting a second recipe for the same product fails.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""recipes"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_recipes"" PRIMARY KEY AUTOINCREMENT,
    ""FinishedProductId"" INTEGER NOT NULL,
    ""Name"" TEXT NOT NULL,
    ""YieldQuantity"" TEXT NOT NULL,
    ""Notes"" TEXT NULL,
    ""Active"" INTEGER NOT NULL DEFAULT 1,
    ""CreatedAt"" TEXT NOT NULL,
    ""UpdatedAt"" TEXT NOT NULL,
    CONSTRAINT ""FK_recipes_products_FinishedProductId"" FOREIGN KEY (""FinishedProductId"") REFERENCES ""products"" (""Id"") ON DELETE RESTRICT
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_recipes_FinishedProductId"" ON ""recipes"" (""FinishedProductId"");");
        }

        // recipe_items
        if (!await TableExistsAsync(db, "recipe_items"))
        {
            // Items are declared to cascade with their recipe, while the ingredient link is
            // declared RESTRICT. There is no unique pair index, so an ingredient may appear more
            // than once in one recipe.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""recipe_items"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_recipe_items"" PRIMARY KEY AUTOINCREMENT,
    ""RecipeId"" INTEGER NOT NULL,
    ""IngredientProductId"" INTEGER NOT NULL,
    ""Quantity"" TEXT NOT NULL,
    CONSTRAINT ""FK_recipe_items_recipes_RecipeId"" FOREIGN KEY (""RecipeId"") REFERENCES ""recipes"" (""Id"") ON DELETE CASCADE,
    CONSTRAINT ""FK_recipe_items_products_IngredientProductId"" FOREIGN KEY (""IngredientProductId"") REFERENCES ""products"" (""Id"") ON DELETE RESTRICT
);");
        }

        // production_batches
        if (!await TableExistsAsync(db, "production_batches"))
        {
            // The table is created without CostAmount. EnsureProductionCostSchemaAsync adds that
            // column later, which also covers tables made here.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""production_batches"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_production_batches"" PRIMARY KEY AUTOINCREMENT,
    ""RecipeId"" INTEGER NOT NULL,
    ""UserId"" INTEGER NOT NULL,
    ""BatchFactor"" TEXT NOT NULL,
    ""ProducedQuantity"" TEXT NOT NULL,
    ""Notes"" TEXT NULL,
    ""ProducedAt"" TEXT NOT NULL,
    CONSTRAINT ""FK_production_batches_recipes_RecipeId"" FOREIGN KEY (""RecipeId"") REFERENCES ""recipes"" (""Id"") ON DELETE RESTRICT,
    CONSTRAINT ""FK_production_batches_users_UserId"" FOREIGN KEY (""UserId"") REFERENCES ""users"" (""Id"") ON DELETE RESTRICT
);");
        }
    }

    /// <summary>
    /// Shim de precificação: novas colunas de classificação em products (idempotente)
    /// e tabelas system_parameters, price_tables, price_table_items,
    /// promotions e promotion_products.
    /// </summary>
    private static async Task EnsurePricingSchemaAsync(PdvDbContext db)
    {
        // With these defaults, existing products become sellable finished goods that track stock:
        // IsRawMaterial 0, IsFinishedProduct 1, IsSellable 1 and TracksStock 1.
        await AddColumnIfMissingAsync(db, "products", "IsRawMaterial",
            "ALTER TABLE \"products\" ADD COLUMN \"IsRawMaterial\" INTEGER NOT NULL DEFAULT 0;");
        await AddColumnIfMissingAsync(db, "products", "IsFinishedProduct",
            "ALTER TABLE \"products\" ADD COLUMN \"IsFinishedProduct\" INTEGER NOT NULL DEFAULT 1;");
        await AddColumnIfMissingAsync(db, "products", "IsSellable",
            "ALTER TABLE \"products\" ADD COLUMN \"IsSellable\" INTEGER NOT NULL DEFAULT 1;");
        await AddColumnIfMissingAsync(db, "products", "TracksStock",
            "ALTER TABLE \"products\" ADD COLUMN \"TracksStock\" INTEGER NOT NULL DEFAULT 1;");

        if (!await TableExistsAsync(db, "system_parameters"))
        {
            // This is a settings table keyed by an explicit Id with no AUTOINCREMENT. The seed at
            // the end of this method writes row 1.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""system_parameters"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_system_parameters"" PRIMARY KEY,
    ""CostUpdateMode"" INTEGER NOT NULL DEFAULT 0,
    ""PricingMode"" INTEGER NOT NULL DEFAULT 0,
    ""ActivePriceTableId"" INTEGER NULL,
    ""ManualProductCode"" INTEGER NOT NULL DEFAULT 0,
    ""UpdatedAt"" TEXT NOT NULL
);");
        }

        // Right after the CREATE above, this call finds the column and returns early. It only does
        // work on system_parameters tables created before ManualProductCode was added.
        await AddColumnIfMissingAsync(db, "system_parameters", "ManualProductCode",
            "ALTER TABLE \"system_parameters\" ADD COLUMN \"ManualProductCode\" INTEGER NOT NULL DEFAULT 0;");

        if (!await TableExistsAsync(db, "price_tables"))
        {
            // Code is unique. IsDefault has no uniqueness constraint, so at the table level more
            // than one row may be flagged as default.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""price_tables"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_price_tables"" PRIMARY KEY AUTOINCREMENT,
    ""Code"" TEXT NOT NULL,
    ""Name"" TEXT NOT NULL,
    ""Active"" INTEGER NOT NULL DEFAULT 1,
    ""IsDefault"" INTEGER NOT NULL DEFAULT 0,
    ""CreatedAt"" TEXT NOT NULL,
    ""UpdatedAt"" TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_price_tables_Code"" ON ""price_tables"" (""Code"");");
        }

        if (!await TableExistsAsync(db, "price_table_items"))
        {
            // The unique (PriceTableId, ProductId) index gives each product at most one price per
            // table. Items are declared to cascade with their table.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""price_table_items"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_price_table_items"" PRIMARY KEY AUTOINCREMENT,
    ""PriceTableId"" INTEGER NOT NULL,
    ""ProductId"" INTEGER NOT NULL,
    ""Price"" TEXT NOT NULL,
    CONSTRAINT ""FK_price_table_items_price_tables_PriceTableId"" FOREIGN KEY (""PriceTableId"") REFERENCES ""price_tables"" (""Id"") ON DELETE CASCADE,
    CONSTRAINT ""FK_price_table_items_products_ProductId"" FOREIGN KEY (""ProductId"") REFERENCES ""products"" (""Id"") ON DELETE RESTRICT
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_price_table_items_PriceTableId_ProductId"" ON ""price_table_items"" (""PriceTableId"", ""ProductId"");");
        }

        if (!await TableExistsAsync(db, "promotions"))
        {
            // Code is unique. StartsAt and EndsAt are both required, and Kind defaults to 0.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""promotions"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_promotions"" PRIMARY KEY AUTOINCREMENT,
    ""Code"" TEXT NOT NULL,
    ""Name"" TEXT NOT NULL,
    ""Kind"" INTEGER NOT NULL DEFAULT 0,
    ""Value"" TEXT NOT NULL,
    ""StartsAt"" TEXT NOT NULL,
    ""EndsAt"" TEXT NOT NULL,
    ""Active"" INTEGER NOT NULL DEFAULT 1,
    ""AppliesToAllProducts"" INTEGER NOT NULL DEFAULT 0,
    ""CreatedAt"" TEXT NOT NULL,
    ""UpdatedAt"" TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_promotions_Code"" ON ""promotions"" (""Code"");");
        }

        if (!await TableExistsAsync(db, "promotion_products"))
        {
            // The unique pair index lists each product at most once per promotion. Links are
            // declared to cascade with the promotion.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""promotion_products"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_promotion_products"" PRIMARY KEY AUTOINCREMENT,
    ""PromotionId"" INTEGER NOT NULL,
    ""ProductId"" INTEGER NOT NULL,
    CONSTRAINT ""FK_promotion_products_promotions_PromotionId"" FOREIGN KEY (""PromotionId"") REFERENCES ""promotions"" (""Id"") ON DELETE CASCADE,
    CONSTRAINT ""FK_promotion_products_products_ProductId"" FOREIGN KEY (""ProductId"") REFERENCES ""products"" (""Id"") ON DELETE RESTRICT
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_promotion_products_PromotionId_ProductId"" ON ""promotion_products"" (""PromotionId"", ""ProductId"");");
        }

        // The check runs through EF after all pricing tables exist. The insert happens only on the
        // first run; later runs find row 1 and skip it.
        if (!await db.SystemParameters.AnyAsync(x => x.Id == 1))
        {
            // Defaults for a new row: weighted average cost on purchase, and each product's own sale
            // price. ActivePriceTableId stays null, and ManualProductCode uses the column default
            // of 0.
            db.SystemParameters.Add(new SystemParameters
            {
                Id = 1,
                CostUpdateMode = CostUpdateMode.WeightedAverage,
                PricingMode = PricingMode.FixedProductPrice,
                UpdatedAt = DateTimeOffset.Now
            });
            // The row is saved at once, so the shims and seeders that follow already see it in the
            // database.
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Shim de comandas: coluna em sales e tabelas comandas/comanda_items.
    /// </summary>
    private static async Task EnsureComandaSchemaAsync(PdvDbContext db)
    {
        // sales.ComandaId is a plain nullable integer with no foreign key declared. The comandas
        // table below, by contrast, declares its SaleId link to sales.
        await AddColumnIfMissingAsync(db, "sales", "ComandaId",
            "ALTER TABLE \"sales\" ADD COLUMN \"ComandaId\" INTEGER NULL;");

        if (!await TableExistsAsync(db, "comandas"))
        {
            // DisplayNumber has a non-unique index, so the table allows the same number on several
            // comandas. MergedIntoComandaId is a bare integer without a foreign key. The customer,
            // closing user and sale links are declared SET NULL.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""comandas"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_comandas"" PRIMARY KEY AUTOINCREMENT,
    ""DisplayNumber"" TEXT NOT NULL,
    ""Barcode"" TEXT NULL,
    ""Kind"" INTEGER NOT NULL DEFAULT 0,
    ""Label"" TEXT NULL,
    ""Status"" INTEGER NOT NULL DEFAULT 0,
    ""CustomerId"" INTEGER NULL,
    ""OpenedByUserId"" INTEGER NOT NULL,
    ""OpenedAt"" TEXT NOT NULL,
    ""ClosedByUserId"" INTEGER NULL,
    ""ClosedAt"" TEXT NULL,
    ""SaleId"" INTEGER NULL,
    ""MergedIntoComandaId"" INTEGER NULL,
    ""Notes"" TEXT NULL,
    ""DiscountAmount"" TEXT NOT NULL DEFAULT '0',
    CONSTRAINT ""FK_comandas_customers_CustomerId"" FOREIGN KEY (""CustomerId"") REFERENCES ""customers"" (""Id"") ON DELETE SET NULL,
    CONSTRAINT ""FK_comandas_users_OpenedByUserId"" FOREIGN KEY (""OpenedByUserId"") REFERENCES ""users"" (""Id"") ON DELETE RESTRICT,
    CONSTRAINT ""FK_comandas_users_ClosedByUserId"" FOREIGN KEY (""ClosedByUserId"") REFERENCES ""users"" (""Id"") ON DELETE SET NULL,
    CONSTRAINT ""FK_comandas_sales_SaleId"" FOREIGN KEY (""SaleId"") REFERENCES ""sales"" (""Id"") ON DELETE SET NULL
);
CREATE INDEX IF NOT EXISTS ""IX_comandas_DisplayNumber"" ON ""comandas"" (""DisplayNumber"");
CREATE INDEX IF NOT EXISTS ""IX_comandas_Status"" ON ""comandas"" (""Status"");");
        }

        if (!await TableExistsAsync(db, "comanda_items"))
        {
            // Description, InternalCode, UnitPrice and SoldByWeight are stored on the item row
            // itself rather than read through ProductId. Items are declared to cascade with their
            // comanda, and only ComandaId is indexed.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""comanda_items"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_comanda_items"" PRIMARY KEY AUTOINCREMENT,
    ""ComandaId"" INTEGER NOT NULL,
    ""ProductId"" INTEGER NOT NULL,
    ""Description"" TEXT NOT NULL,
    ""InternalCode"" TEXT NOT NULL,
    ""Quantity"" TEXT NOT NULL,
    ""UnitPrice"" TEXT NOT NULL,
    ""SoldByWeight"" INTEGER NOT NULL DEFAULT 0,
    ""AddedByUserId"" INTEGER NOT NULL,
    ""AddedAt"" TEXT NOT NULL,
    ""VoidedAt"" TEXT NULL,
    ""Notes"" TEXT NULL,
    CONSTRAINT ""FK_comanda_items_comandas_ComandaId"" FOREIGN KEY (""ComandaId"") REFERENCES ""comandas"" (""Id"") ON DELETE CASCADE,
    CONSTRAINT ""FK_comanda_items_products_ProductId"" FOREIGN KEY (""ProductId"") REFERENCES ""products"" (""Id"") ON DELETE RESTRICT,
    CONSTRAINT ""FK_comanda_items_users_AddedByUserId"" FOREIGN KEY (""AddedByUserId"") REFERENCES ""users"" (""Id"") ON DELETE RESTRICT
);
CREATE INDEX IF NOT EXISTS ""IX_comanda_items_ComandaId"" ON ""comanda_items"" (""ComandaId"");");
        }
    }

    /// <summary>
    /// Shim do documento fiscal NFC-e (Focus NFe).
    /// </summary>
    private static async Task EnsureFiscalDocumentSchemaAsync(PdvDbContext db)
    {
        // This returns at once when the table exists, so no column of fiscal_documents is ever
        // checked here. A column added to this table later needs its own AddColumnIfMissingAsync
        // call.
        if (await TableExistsAsync(db, "fiscal_documents")) return;

        // Reference is unique, while SaleId is only indexed, so one sale may have several fiscal
        // documents, each with its own reference. Rows are declared to cascade with their sale.
        await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""fiscal_documents"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_fiscal_documents"" PRIMARY KEY AUTOINCREMENT,
    ""SaleId"" INTEGER NOT NULL,
    ""Reference"" TEXT NOT NULL,
    ""Environment"" INTEGER NOT NULL DEFAULT 2,
    ""Simulated"" INTEGER NOT NULL DEFAULT 0,
    ""Status"" INTEGER NOT NULL DEFAULT 0,
    ""Amount"" TEXT NOT NULL DEFAULT '0',
    ""Number"" TEXT NULL,
    ""Series"" TEXT NULL,
    ""AccessKey"" TEXT NULL,
    ""Protocol"" TEXT NULL,
    ""QrCodeUrl"" TEXT NULL,
    ""ConsultUrl"" TEXT NULL,
    ""XmlPath"" TEXT NULL,
    ""DanfePath"" TEXT NULL,
    ""Contingency"" INTEGER NOT NULL DEFAULT 0,
    ""SefazStatus"" TEXT NULL,
    ""Message"" TEXT NULL,
    ""Attempts"" INTEGER NOT NULL DEFAULT 0,
    ""CreatedAt"" TEXT NOT NULL,
    ""UpdatedAt"" TEXT NOT NULL,
    ""AuthorizedAt"" TEXT NULL,
    ""CancelledAt"" TEXT NULL,
    ""CancelReason"" TEXT NULL,
    CONSTRAINT ""FK_fiscal_documents_sales_SaleId"" FOREIGN KEY (""SaleId"") REFERENCES ""sales"" (""Id"") ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS ""IX_fiscal_documents_SaleId"" ON ""fiscal_documents"" (""SaleId"");
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_fiscal_documents_Reference"" ON ""fiscal_documents"" (""Reference"");
CREATE INDEX IF NOT EXISTS ""IX_fiscal_documents_Status"" ON ""fiscal_documents"" (""Status"");");
    }

    /// <summary>
    /// Shim do custo de produção: adiciona a coluna CostAmount em
    /// production_batches.
    /// </summary>
    private static async Task EnsureProductionCostSchemaAsync(PdvDbContext db)
    {
        // Batches recorded before this column existed get '0' as their cost.
        await AddColumnIfMissingAsync(db, "production_batches", "CostAmount",
            "ALTER TABLE \"production_batches\" ADD COLUMN \"CostAmount\" TEXT NOT NULL DEFAULT '0';");
    }

    /// <summary>
    /// Adds the three sale cancellation columns. All of them are nullable, so existing sales hold
    /// null in each.
    /// </summary>
    private static async Task EnsureSaleCancelSchemaAsync(PdvDbContext db)
    {
        await AddColumnIfMissingAsync(db, "sales", "CancelledAt",
            "ALTER TABLE \"sales\" ADD COLUMN \"CancelledAt\" TEXT NULL;");
        await AddColumnIfMissingAsync(db, "sales", "CancelledByUserId",
            "ALTER TABLE \"sales\" ADD COLUMN \"CancelledByUserId\" INTEGER NULL;");
        await AddColumnIfMissingAsync(db, "sales", "CancelReason",
            "ALTER TABLE \"sales\" ADD COLUMN \"CancelReason\" TEXT NULL;");
    }

    /// <summary>
    /// Shim de meios de pagamento: colunas em payments + tabela payment_methods (cartão com taxa).
    /// </summary>
    private static async Task EnsurePaymentMethodSchemaAsync(PdvDbContext db)
    {
        // PaymentMethodId is a plain integer with no foreign key, and it is added before
        // payment_methods exists. Existing payments get '0' in both fee columns.
        await AddColumnIfMissingAsync(db, "payments", "PaymentMethodId",
            "ALTER TABLE \"payments\" ADD COLUMN \"PaymentMethodId\" INTEGER NULL;");
        await AddColumnIfMissingAsync(db, "payments", "MethodName",
            "ALTER TABLE \"payments\" ADD COLUMN \"MethodName\" TEXT NULL;");
        await AddColumnIfMissingAsync(db, "payments", "FeePercent",
            "ALTER TABLE \"payments\" ADD COLUMN \"FeePercent\" TEXT NOT NULL DEFAULT '0';");
        await AddColumnIfMissingAsync(db, "payments", "FeeAmount",
            "ALTER TABLE \"payments\" ADD COLUMN \"FeeAmount\" TEXT NOT NULL DEFAULT '0';");

        if (!await TableExistsAsync(db, "payment_methods"))
        {
            // Name is unique, so two payment methods cannot share a name.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""payment_methods"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_payment_methods"" PRIMARY KEY AUTOINCREMENT,
    ""Name"" TEXT NOT NULL,
    ""Kind"" INTEGER NOT NULL,
    ""FeePercent"" TEXT NOT NULL DEFAULT '0',
    ""SortOrder"" INTEGER NOT NULL DEFAULT 0,
    ""Active"" INTEGER NOT NULL DEFAULT 1,
    ""CreatedAt"" TEXT NOT NULL,
    ""UpdatedAt"" TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ""IX_payment_methods_Name"" ON ""payment_methods"" (""Name"");");
        }

        // This runs on every call, after the table is guaranteed, and uses the same context as the
        // schema steps.
        await Operations.PaymentMethodService.EnsureDefaultsAsync(db);
    }

    /// <summary>
    /// Shim do histórico de transações na maquininha de cartão.
    /// </summary>
    private static async Task EnsureIntegrationSchemaAsync(PdvDbContext db)
    {
        // Like the fiscal shim, this returns early when the table exists, so a column added to
        // this table later needs its own AddColumnIfMissingAsync call.
        if (await TableExistsAsync(db, "terminal_transactions")) return;

        // SaleId and UserId are plain nullable integers without foreign keys, and only SaleId is
        // indexed.
        await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE IF NOT EXISTS ""terminal_transactions"" (
    ""Id"" INTEGER NOT NULL CONSTRAINT ""PK_terminal_transactions"" PRIMARY KEY AUTOINCREMENT,
    ""Provider"" TEXT NOT NULL,
    ""Operation"" INTEGER NOT NULL,
    ""Simulated"" INTEGER NOT NULL DEFAULT 0,
    ""Amount"" TEXT NOT NULL DEFAULT '0',
    ""CardType"" INTEGER NULL,
    ""Installments"" INTEGER NOT NULL DEFAULT 1,
    ""Reference"" TEXT NULL,
    ""Success"" INTEGER NOT NULL DEFAULT 0,
    ""ReturnCode"" INTEGER NOT NULL DEFAULT 0,
    ""Message"" TEXT NULL,
    ""TransactionCode"" TEXT NULL,
    ""HostNsu"" TEXT NULL,
    ""CardBrand"" TEXT NULL,
    ""CardBin"" TEXT NULL,
    ""CardHolder"" TEXT NULL,
    ""TerminalSerial"" TEXT NULL,
    ""SaleId"" INTEGER NULL,
    ""UserId"" INTEGER NULL,
    ""CreatedAt"" TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS ""IX_terminal_transactions_SaleId"" ON ""terminal_transactions"" (""SaleId"");");
    }

    /// <summary>
    /// Shim do token de licença: adiciona a coluna LicenseToken em license_cache para
    /// bancos de instalações anteriores à versão do token assinado.
    /// </summary>
    private static async Task EnsureLicenseTokenSchemaAsync(PdvDbContext db)
    {
        // This only does work on tables made before the column existed; the CREATE in Shim 2
        // already includes LicenseToken.
        await AddColumnIfMissingAsync(db, "license_cache", "LicenseToken",
            "ALTER TABLE \"license_cache\" ADD COLUMN \"LicenseToken\" TEXT NULL;");
    }

    /// <summary>
    /// Executa o ALTER apenas se a tabela existir e a coluna não.
    /// </summary>
    private static async Task AddColumnIfMissingAsync(
        PdvDbContext db, string table, string column, string alterSql)
    {
        // A missing table is skipped without any error, so callers depend on order. The table's
        // creation must run earlier in EnsureSchemaAsync, or the column is not added during that
        // call.
        if (!await TableExistsAsync(db, table)) return;
        // Checking first means a repeat run issues no ALTER at all.
        if (await ColumnExistsAsync(db, table, column)) return;
        // The catch below takes every exception type, so the ALTER itself never throws out of this
        // method; only the two probes above can.
        try
        {
            await db.Database.ExecuteSqlRawAsync(alterSql);
        }
        catch { /* já existe em corrida concorrente */ }
    }

    /// <summary>
    /// Cria o usuário admin padrão se nenhum existir.
    /// </summary>
    private static async Task SeedAdminAsync(PdvDbContext db)
    {
        // The default admin is created only when no user with the Admin role exists, so changing
        // the admin's e-mail does not cause another default admin to be created.
        var exists = await db.Users.AnyAsync(x => x.Role == Core.Enums.UserRole.Admin || x.Email == "admin@pdv.local");
        // The query matches either any Admin-role user or any user with the default e-mail, and
        // either one is enough to skip the seed.
        if (exists) return;

        // One timestamp is used for both CreatedAt and UpdatedAt, so the two are equal on the new
        // row.
        var now = DateTimeOffset.Now;
        // The password is stored only as a BCrypt hash, made with the library's default work
        // factor and a fresh salt each time this runs.
        db.Users.Add(new User
        {
            Name = "Administrador",
            Email = "admin@pdv.local",
            PasswordHash = BCrypt.Net.BCrypt.HashPassword("admin123"),
            Role = Core.Enums.UserRole.Admin,
            Status = Core.Enums.UserStatus.Active,
            CreatedAt = now,
            UpdatedAt = now
        });
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// This queries sqlite_master directly instead of EF metadata, so it sees a table no matter
    /// what created it.
    /// </summary>
    private static async Task<bool> TableExistsAsync(PdvDbContext db, string tableName)
    {
        var connection = db.Database.GetDbConnection();
        // The context's connection is opened only when it is closed. EF Core leaves a connection
        // it did not open itself open until the context is disposed, so later raw SQL in the same
        // scope reuses it.
        if (connection.State != System.Data.ConnectionState.Open)
            await connection.OpenAsync();

        await using var command = connection.CreateCommand();
        // Only objects of type 'table' count, so a view or index with the same name is ignored.
        // The name is matched with SQLite's default case-sensitive comparison.
        command.CommandText = "SELECT 1 FROM sqlite_master WHERE type = 'table' AND name = $name LIMIT 1;";
        // The name is passed as the $name parameter and is never spliced into the SQL text.
        var p = command.CreateParameter(); p.ParameterName = "$name"; p.Value = tableName;
        command.Parameters.Add(p);
        // ExecuteScalar returns the first column of the first row, or null when no row matched, so
        // a non-null result means the table exists.
        var exists = await command.ExecuteScalarAsync();
        return exists is not null;
    }

    private static async Task<bool> ColumnExistsAsync(PdvDbContext db, string tableName, string columnName)
    {
        var connection = db.Database.GetDbConnection();
        if (connection.State != System.Data.ConnectionState.Open)
            await connection.OpenAsync();

        await using var command = connection.CreateCommand();
        var quotedTable = tableName?.Replace("\"", "\"\"");
        command.CommandText = $"PRAGMA table_info(\"{quotedTable}\");";
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Column 1 of a table_info row is the column name. The match ignores case, as SQLite
            // does for identifiers, so a column stored as updatedat counts as UpdatedAt.
            if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
