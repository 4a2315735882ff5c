namespace PdvHibrido.Core.Operations;

/// <summary>
/// Uma linha do detalhamento financeiro de uma venda: um item, com quantidades, preços, custo, lucro e margem.
/// </summary>
public sealed class SaleBreakdownLine
{
    public int SaleItemId { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;

    /// <summary>A categoria do produto do item.</summary>
    public string Category { get; init; } = string.Empty;

    public bool SoldByWeight { get; init; }
    /// <summary>
    /// Decimal, so a weighed item can carry a fractional quantity.
    /// </summary>
    public decimal Quantity { get; init; }
    /// <summary>
    /// Profit and MarginPercent here never subtract Returned. They use LineTotal and Cost as given.
    /// </summary>
    public decimal Returned { get; init; }
    public decimal UnitPrice { get; init; }
    /// <summary>
    /// LineTotal is stored, not derived from UnitPrice times Quantity, and Profit and MarginPercent
    /// read it directly. For example, LineTotal 50.00 and Cost 35.00 give Profit 15.00 and
    /// MarginPercent 30.0.
    /// </summary>
    public decimal LineTotal { get; init; }

    /// <summary>O custo unitário do item.</summary>
    public decimal UnitCost { get; init; }

    /// <summary>O custo da linha.</summary>
    public decimal Cost { get; init; }

    /// <summary><c>LineTotal − Cost</c> — o valor em R$ do lucro do item (margem somada, não por unitário).</summary>
    public decimal Profit => LineTotal - Cost;

    /// <summary><c>Profit / LineTotal × 100</c> arredondado a uma casa; zero quando o total da linha não é
    /// positivo — nunca divide por zero.</summary>
    public decimal MarginPercent => LineTotal > 0 ? Math.Round(Profit / LineTotal * 100m, 1) : 0m;
}

/// <summary>
/// Uma linha da tabela de vendas por período. <see cref="Label"/> é o que o usuário vê na coluna esquerda e
/// <see cref="Bucket"/> é o instante do agrupamento da linha.
/// </summary>
/// <param name="Label">o texto exibido da linha.</param>
/// <param name="Bucket">o instante do agrupamento da linha.</param>
/// <param name="Sales">número de vendas no bucket.</param>
/// <param name="Revenue">soma do total das mesmas vendas.</param>
public sealed record PeriodSalesRow(string Label, DateTime Bucket, int Sales, decimal Revenue)
{
    /// <summary><c>Revenue / Sales</c> (arredondado a centavos); zero sem venda — nunca divide por zero.</summary>
    public decimal AverageTicket => Sales > 0 ? Math.Round(Revenue / Sales, 2) : 0m;
}
