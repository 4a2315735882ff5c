namespace PdvHibrido.Core.Enums;

/// <summary>
/// Origem da mercadoria (tabela da NF-e). Produtos e perfis fiscais guardam o código como int.
/// </summary>
public static class FiscalOrigin
{
    public const int Nacional = 0;
}
