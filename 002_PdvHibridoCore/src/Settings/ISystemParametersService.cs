using PdvHibrido.Core.Entities;

namespace PdvHibrido.Core.Settings;

/// <summary>
/// Parâmetros operacionais do sistema (Configurações &gt; Sistema). Linha única
/// (Id = 1).
/// </summary>
public interface ISystemParametersService
{
    /// <summary>
    /// Reads and writes the single parameters row with Id 1; SaveAsync returns the saved state.
    /// </summary>
    Task<SystemParameters> GetAsync(CancellationToken ct = default);
    Task<SystemParameters> SaveAsync(SystemParametersInput input, CancellationToken ct = default);
}
