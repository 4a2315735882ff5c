using System.Reflection;
using PdvHibrido.Core.Auth;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Comandas;
using PdvHibrido.Core.Fiscal;
using PdvHibrido.Core.License;
using PdvHibrido.Core.Operations;
using PdvHibrido.Core.Printing;
using PdvHibrido.Core.Production;
using PdvHibrido.Core.Security;
using PdvHibrido.Core.Settings;
using PdvHibrido.Core.Stock;

namespace PdvHibrido.Network;

/// <summary>
/// The registry client and server share: which IService interfaces run on the server, the route
/// name (<c>Type.Name</c>), the method signature and which parameters travel. Left out on purpose,
/// so they stay on the terminal: IPasswordRecoveryService, IUpdateService, ICepLookupService and
/// the card machine services (IPaymentTerminalService, IMercadoPagoPointService,
/// ICardTerminalGateway), whose settings, serial port, progress and transaction log belong to the
/// PC the card machine is attached to.
/// </summary>
public static class RemoteServiceCatalog
{
    public static IEnumerable<Type> Interfaces { get; } = new[]
    {
        typeof(IAuthService), typeof(IUserAdminService), typeof(ICompanyService), typeof(IPermissionAdminService),
        typeof(IAuditService), typeof(ISystemParametersService), typeof(IPriceTableService), typeof(IPromotionService),
        typeof(IPricingService), typeof(IComandaService), typeof(ICategoryService), typeof(IProductService),
        typeof(ITaxProfileService), typeof(ICustomerService), typeof(ISupplierService), typeof(IStockService),
        typeof(IProductionService), typeof(ICashRegisterService), typeof(ISaleService), typeof(IPurchaseService),
        typeof(IFinanceService), typeof(IReportService), typeof(IPaymentMethodService),
        typeof(IReceiptSettingsService), typeof(IShelfLabelSettingsService), typeof(IFiscalService),
        typeof(ILicenseService)
    };

    /// <summary>
    /// Methods run on the terminal itself: ApplyToProductAsync mutates the Product passed in (done
    /// remotely the change would be lost), and GetMachineInfo describes this PC.
    /// </summary>
    public static IEnumerable<string> LocalMethods { get; } = new[]
    {
        "ITaxProfileService.ApplyToProductAsync",
        "ILicenseService.GetMachineInfo"
    };

    /// <summary>
    /// Refused by the server. LoginAsync over RPC would sign in the server PC's own session; the
    /// terminal logs in through <c>/api/login</c>.
    /// </summary>
    public static ISet<string> BlockedMethods { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "IAuthService.LoginAsync"
    };

    /// <summary>Read-only or slow services: they do not hold the single write slot.</summary>
    private static readonly HashSet<Type> OutsideWriteGate = new()
    {
        typeof(IReportService), typeof(IAuditService), typeof(ILicenseService), typeof(IFiscalService)
    };

    public static Type? Find(string routeName) =>
        Interfaces.FirstOrDefault(t => string.Equals(t.Name, routeName, StringComparison.Ordinal));

    /// <summary>Includes the parameter types, so overloads (IProductionService.RunBatchAsync) differ.</summary>
    public static string Signature(MethodInfo method) => method.ToString() ?? method.Name;

    public static MethodInfo? FindMethod(Type serviceType, string signature) =>
        serviceType.GetMethods()
            .Concat(serviceType.GetInterfaces().SelectMany(i => i.GetMethods()))
            .FirstOrDefault(m => string.Equals(Signature(m), signature, StringComparison.Ordinal));

    public static bool RunsOutsideWriteGate(Type serviceType) => OutsideWriteGate.Contains(serviceType);

    public static bool IsProgress(Type type) =>
        type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IProgress<>);

    /// <summary>Parameters that travel in <see cref="RpcCall.Args"/>, in order.</summary>
    public static bool IsSent(ParameterInfo parameter) =>
        parameter.ParameterType != typeof(CancellationToken) && !IsProgress(parameter.ParameterType);
}
