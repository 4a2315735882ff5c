/*
 * Holds the permission code strings the services check, grouped in nested classes by module. A
 * catalog pairs each code with its module, display name and optional description. Catalog entries
 * reference the nested constants, so each code string is written once. AuthorizationException
 * carries the denied code, so a caller can tell which permission was missing whatever message it
 * shows.
 */
namespace PdvHibrido.Core.Security;

/// <summary>Every system UI / service code the app checks. Codes come from <c>permissions</c> (seed).</summary>
public static class PermissionCodes
{
    /// <summary>Legacy limit (%) for discounts without explicit permission table data in tests.</summary>
    public const decimal DefaultDiscountLimitPercent = 5m;

    /// <summary>Full seed catalog ordered for the Users screen (code, module, name, description).</summary>
    public static IReadOnlyList<PermissionDefinition> All { get; } =
    [
        new(Sales.Sell, "sales", "Vender no PDV", null),
        new(Sales.CancelItem, "sales", "Cancelar item do carrinho", null),
        new(Sales.CancelSale, "sales", "Cancelar venda", null),
        new(Sales.DiscountAny, "sales", "Aplicar qualquer desconto", null),
        new(Sales.DiscountAboveLimit, "sales", "Desconto acima do limite", "Ex.: > 5%"),
        new(Sales.CreditOverride, "sales", "Liberar fiado acima do limite", null),
        new(Sales.Return, "sales", "Devolver venda", null),
        new(Cash.Open, "cash", "Abrir caixa", null),
        new(Cash.Close, "cash", "Fechar caixa", null),
        new(Cash.Withdraw, "cash", "Sangria", null),
        new(Stock.Adjust, "stock", "Ajustar estoque", null),
        new(Stock.Entry, "stock", "Entrada de estoque", null),
        new(Stock.Loss, "stock", "Registrar perda/quebra", null),
        new(Finance.Settle, "finance", "Baixar CP/CR", null),
        new(Security.ManageUsers, "security", "Gerenciar usuários", null),
        new(Security.ViewAudit, "security", "Ver logs de auditoria", null),
        new(Production.RunBatch, "production", "Registrar fornada", null),
    ];

    /// <summary>Sale flow, cash and stock UI gate (aligned with <c>role_permissions</c> seed).</summary>
    public static class Sales
    {
        /// <summary>
        /// Every code has the form module.action, with the prefix equal to the Module given for it
        /// in All; a new constant shows up in the catalog only once an entry is added there.
        /// </summary>
        public const string Sell = "sales.sell";
        public const string CancelItem = "sales.cancel_item";
        public const string CancelSale = "sales.cancel_sale";
        public const string DiscountAny = "sales.discount_any";
        /// <summary>
        /// The "Ex.: &gt; 5%" description in All is literal text, not built from
        /// DefaultDiscountLimitPercent, so changing that constant leaves the description as it is.
        /// </summary>
        public const string DiscountAboveLimit = "sales.discount_above_limit";
        public const string CreditOverride = "sales.credit_override";
        public const string Return = "sales.return";
    }

    public static class Cash
    {
        public const string Open = "cash.open";
        public const string Close = "cash.close";
        public const string Withdraw = "cash.withdraw";
    }

    public static class Stock
    {
        public const string Adjust = "stock.adjust";
        public const string Entry = "stock.entry";
        public const string Loss = "stock.loss";
    }

    public static class Finance
    {
        public const string Settle = "finance.settle";
    }

    /// <summary>
    /// Inside PermissionCodes the simple name Security binds to this nested class rather than to
    /// the enclosing namespace.
    /// </summary>
    public static class Security
    {
        public const string ManageUsers = "security.manage_users";
        public const string ViewAudit = "security.view_audit";
    }

    public static class Production
    {
        public const string RunBatch = "production.run_batch";
    }

    public sealed record PermissionDefinition(string Code, string Module, string Name, string? Description = null);
}

/// <summary>Thrown when a service operation requires a seeded permission (UI may disable earlier).</summary>
public sealed class AuthorizationException : Exception
{
    /// <summary>
    /// With no message the text becomes "Permissao negada: " plus the code, e.g. "Permissao negada:
    /// cash.open"; a given message replaces that text, while PermissionCode still holds the code.
    /// </summary>
    public AuthorizationException(string permissionCode, string? message = null)
        : base(message ?? "Permissao negada: " + permissionCode)
    {
        PermissionCode = permissionCode;
    }

    public string PermissionCode { get; }
}
