using PdvHibrido.Core.Entities;

namespace PdvHibrido.Core.Security;

/// <summary>Dados cadastrais da empresa (linha única Id=1) — Cadastros &gt; Empresa.</summary>
public interface ICompanyService
{
    /// <summary>Dados da empresa. Se não existir, devolve uma linha vazia (em memória, sem gravar).</summary>
    Task<Company> GetAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Saves the single company row with Id 1, which is what GetAsync reads back.
    /// </summary>
    Task<Company> SaveAsync(Company company, CancellationToken cancellationToken = default);
}
