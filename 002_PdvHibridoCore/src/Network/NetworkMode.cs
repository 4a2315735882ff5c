namespace PdvHibrido.Core.Network;

/// <summary>Papel desta estação na rede local.</summary>
public enum NetworkMode
{
    /// <summary>Sem rede local: banco local.</summary>
    Standalone = 0,
    /// <summary>Esta estação é a dona da rede.</summary>
    Server = 1,
    /// <summary>Aponta para o PDV servidor em vez do banco local.</summary>
    Terminal = 2,
}
