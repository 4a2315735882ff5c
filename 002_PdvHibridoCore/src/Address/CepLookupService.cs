/*
 * Defines an async CEP lookup that returns a result object, plus a four-value status describing
 * how the lookup ended.
 */
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PdvHibrido.Core.Address;

public enum CepLookupStatus
{
    Found,
    NotFound,
    Invalid,
    Unavailable
}

public interface ICepLookupService
{
    Task<CepLookupResult> LookupAsync(string cep, CancellationToken ct = default);
}
