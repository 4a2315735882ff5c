namespace PdvHibrido.Core.Updates;

/// <summary>
/// Atualização do aplicativo desktop. Checa um manifesto JSON publicado, compara a versão e,
/// se houver versão mais nova, baixa o Setup, valida o SHA-256 e o lança.
/// </summary>
public interface IUpdateService
{
    /// <summary>Versão atual do aplicativo (do assembly).</summary>
    string CurrentVersion { get; }

    /// <summary>Último resultado de checagem (para o badge do Dashboard).</summary>
    UpdateCheckResult? LastCheck { get; }

    /// <summary>Busca o manifesto e decide se há atualização.</summary>
    Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default);

    /// <summary>Baixa o Setup da release (com progresso 0..1), valida o SHA-256 e devolve o caminho local.</summary>
    Task<UpdatePrepareResult> DownloadAndPrepareAsync(UpdateCheckResult update,
        IProgress<double>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>Salva uma cópia do banco local antes de atualizar. Retorna o caminho ou null.</summary>
    Task<string?> BackupDatabaseAsync(string targetVersion, CancellationToken cancellationToken = default);

    /// <summary>Dispara o instalador. O app deve fechar depois.</summary>
    void LaunchInstaller(string setupPath);
}
