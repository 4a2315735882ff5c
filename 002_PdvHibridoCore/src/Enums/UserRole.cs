/*
 * Roles are numbered from 1, so a default of zero matches no role.
 */
namespace PdvHibrido.Core.Enums;

public enum UserRole
{
    Admin = 1,
    Gerente = 2,
    Caixa = 3,
}
