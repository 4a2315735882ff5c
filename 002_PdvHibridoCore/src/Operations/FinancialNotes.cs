using PdvHibrido.Core.Entities;

namespace PdvHibrido.Core.Operations;

/// <summary>
/// Marcação textual das notas de lançamentos financeiros. O estorno de um recebimento
/// (dinheiro que sai) é rastreado por uma nota que referencia o recebimento original.
/// </summary>
public static class FinancialNotes
{
    /// <summary>Prefixo da nota de um estorno que referencia o recebimento de id informado.</summary>
    public static string ReversalMarker(int settlementId) => $"Estorno do recebimento #{settlementId}:";

    /// <summary>Indica se o recebimento já foi estornado, olhando os demais lançamentos.</summary>
    public static bool IsReversed(FinancialSettlement settlement, IEnumerable<FinancialSettlement> all)
    {
        // The marker ends with a colon, so the id is closed off and "#12:" cannot match the
        // reversal of settlement 1 or 123.
        var marker = ReversalMarker(settlement.Id);
        // Only negative entries count as reversals; a positive entry whose note starts with the
        // same text is ignored. The comparison is ordinal and case-sensitive.
        return all.Any(x => x.Amount < 0 && x.Notes is not null && x.Notes.StartsWith(marker, StringComparison.Ordinal));
    }
}
