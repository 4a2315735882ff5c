/*
 * Outcome of a CEP lookup: a status, an optional address and a message.
 */
namespace PdvHibrido.Core.Address;

public sealed class CepLookupResult
{
    public CepLookupStatus Status { get; init; }

    public CepAddress? Address { get; init; }

    public string Message { get; init; } = string.Empty;
}
