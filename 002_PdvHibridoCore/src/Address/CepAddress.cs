/*
 * Immutable address returned by a CEP lookup, with display helpers for the code and the street
 * line.
 */
namespace PdvHibrido.Core.Address;

public sealed record CepAddress(
    string Cep,
    string Street,
    string Neighborhood,
    string City,
    string State,
    string Source)
{
    /// <summary>
    /// Hyphenates only an eight-character Cep; any other value is shown unchanged.
    /// </summary>
    public string FormattedCep => Cep.Length == 8 ? Cep[..5] + "-" + Cep[5..] : Cep;

    /// <summary>
    /// Blank parts are skipped, so an empty neighborhood yields just the street with no dangling
    /// separator.
    /// </summary>
    public string AddressLine => string.Join(" - ",
        new[] { Street, Neighborhood }.Where(s => !string.IsNullOrWhiteSpace(s)));
}
