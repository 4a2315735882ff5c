/*
 * Request to open a comanda, giving its kind, optional display number, label, customer and notes,
 * and the opening user.
 */
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Comandas;

public sealed class OpenComandaRequest
{
    public string? DisplayNumber { get; set; }

    public string? Label { get; set; }

    public ComandaKind Kind { get; set; }

    public int? CustomerId { get; set; }

    public string? Notes { get; set; }

    public int OpenedByUserId { get; set; }
}
