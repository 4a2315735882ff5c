/*
 * Tracks one fiscal document issued for a sale: its environment, status, identifiers, file paths,
 * contingency flag and retry count.
 */
using PdvHibrido.Core.Fiscal;

namespace PdvHibrido.Core.Entities;

public class FiscalDocument
{
    public int Id { get; set; }

    public int SaleId { get; set; }

    public string Reference { get; set; } = string.Empty;

    /// <summary>
    /// A new document defaults to the homologation environment unless it is set otherwise.
    /// </summary>
    public FiscalEnvironment Environment { get; set; } = FiscalEnvironment.Homologation;

    /// <summary>
    /// Marks documents that were not really sent; this is stored apart from Environment.
    /// </summary>
    public bool Simulated { get; set; }

    public FiscalDocumentStatus Status { get; set; }

    public decimal Amount { get; set; }

    public string? Number { get; set; }

    public string? Series { get; set; }

    /// <summary>
    /// The identifiers and paths stay null until some other code fills them in; this class sets
    /// none of them.
    /// </summary>
    public string? AccessKey { get; set; }

    public string? Protocol { get; set; }

    public string? QrCodeUrl { get; set; }

    public string? ConsultUrl { get; set; }

    public string? XmlPath { get; set; }

    public string? DanfePath { get; set; }

    public bool Contingency { get; set; }

    public string? SefazStatus { get; set; }

    public string? Message { get; set; }

    /// <summary>
    /// A plain counter; this class neither increments nor limits it.
    /// </summary>
    public int Attempts { get; set; }

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;

    public DateTimeOffset? AuthorizedAt { get; set; }

    public DateTimeOffset? CancelledAt { get; set; }

    public string? CancelReason { get; set; }

    public Sale? Sale { get; set; }
}
