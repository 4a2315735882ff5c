namespace PdvHibrido.Core.Enums;

/// <summary>Como o custo médio do produto é recalculado a partir de uma entrada de mercadoria.</summary>
public enum CostUpdateMode
{
    /// <summary>Substitui pelo custo da última entrada.</summary>
    LastEntry,
    /// <summary>Média ponderada pelo estoque: (estoque atual × custo atual + entrada × custo de entrada) ÷ (entrada + estoque atual).</summary>
    WeightedAverage,
}
