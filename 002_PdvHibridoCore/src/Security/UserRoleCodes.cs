/*
 * Maps UserRole values to uppercase role codes and back, and both directions fall back to Caixa.
 */
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Security;

public static class UserRoleCodes
{
    public const string Admin = "ADMIN";
    public const string Gerente = "GERENTE";
    public const string Caixa = "CAIXA";

    public static string FromEnum(UserRole role) => role switch
    {
        UserRole.Admin => Admin,
        UserRole.Gerente => Gerente,
        UserRole.Caixa => Caixa,
        _ => Caixa,
    };

    /// <summary>
    /// Input is trimmed and upper-cased, so " gerente " gives Gerente; null, empty or unknown codes
    /// give Caixa.
    /// </summary>
    public static UserRole ToEnum(string? code) => (code ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        Admin => UserRole.Admin,
        Gerente => UserRole.Gerente,
        _ => UserRole.Caixa,
    };
}
