/*
 * Holds the data that moves around NFC-e issuing. The settings pick the token that matches the
 * configured environment. The result reports success or failure, optionally with a document. The
 * labels turn status and environment into Portuguese display text. The payload counts as sendable
 * only when a JSON body exists and no validation errors were collected.
 */
using System.Text.Json.Nodes;
using PdvHibrido.Core.Entities;

namespace PdvHibrido.Core.Fiscal;

/// <summary>Configuração da integração NFC-e do administrador.</summary>
public sealed class NfceSettings
{
    public bool Enabled { get; set; }
    public FiscalEnvironment Environment { get; set; } = FiscalEnvironment.Homologation;
    /// <summary>Token de produção (CSC).</summary>
    public string? ProductionToken { get; set; }
    /// <summary>Token de homologação (CSC).</summary>
    public string? HomologationToken { get; set; }
    /// <summary>Modo simulação.</summary>
    public bool Simulation { get; set; }

    /// <summary>
    /// Any environment other than Production falls back to the homologation token.
    /// </summary>
    public string? ActiveToken => Environment == FiscalEnvironment.Production ? ProductionToken : HomologationToken;
    /// <summary>
    /// HasActiveToken reads ActiveToken, so switching Environment can change it even when both
    /// tokens are stored.
    /// </summary>
    public bool HasActiveToken => !string.IsNullOrWhiteSpace(ActiveToken);

    /// <summary>
    /// A 10-character token "ABCDEFGHIJ" becomes "ABCD...GHIJ". A token of 8 characters or fewer
    /// becomes "****", so none of it shows. Null or blank gives an empty string.
    /// </summary>
    public static string Mask(string? token) => string.IsNullOrWhiteSpace(token)
        ? string.Empty
        : (token.Length > 8 ? token[..4] + "..." + token[^4..] : "****");
}

/// <summary>Resultado de uma operação fiscal.</summary>
public sealed class FiscalResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public FiscalDocument? Document { get; init; }

    public static FiscalResult Ok(string message, FiscalDocument? document = null)
        => new() { Success = true, Message = message, Document = document };
    public static FiscalResult Fail(string message, FiscalDocument? document = null)
        => new() { Success = false, Message = message, Document = document };
}

public static class FiscalLabels
{
    /// <summary>
    /// An unlisted status returns its enum name instead of throwing.
    /// </summary>
    public static string Status(FiscalDocumentStatus status) => status switch
    {
        FiscalDocumentStatus.Pending => "Pendente",
        FiscalDocumentStatus.Authorized => "Autorizada",
        FiscalDocumentStatus.Rejected => "Rejeitada",
        FiscalDocumentStatus.Cancelled => "Cancelada",
        FiscalDocumentStatus.Denied => "Denegada",
        FiscalDocumentStatus.Processing => "Processando",
        _ => status.ToString(),
    };

    /// <summary>
    /// Every value other than Production, including undefined ones, is labelled as homologation.
    /// </summary>
    public static string Environment(FiscalEnvironment environment)
        => environment == FiscalEnvironment.Production ? "Produção" : "Homologação";
}

public sealed class NfcePayload
{
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
    public JsonObject? Body { get; init; }    // JSON pronto para envio ao provedor
    /// <summary>
    /// A body built despite recorded errors still counts as invalid.
    /// </summary>
    public bool IsValid => Body is not null && Errors.Count == 0;
}
