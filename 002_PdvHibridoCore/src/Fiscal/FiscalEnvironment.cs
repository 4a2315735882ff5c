/*
 * Environments are numbered 1 and 2, so a zero default names neither.
 */
namespace PdvHibrido.Core.Fiscal;

public enum FiscalEnvironment
{
    Production = 1,
    Homologation = 2,
}
