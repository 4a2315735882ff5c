using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using PdvHibrido.Core.Operations;
using PdvHibrido.Core.Printing;
using PdvHibrido.Core.Security;
using Serilog;

namespace PdvHibrido.App.Printing;

/// <summary>
/// Monta, renderiza e manda o cupom para a impressora térmica.
/// </summary>
/// <remarks>
/// Três fases diferentes:
///  1. <b>Montagem</b> — busca a venda, a empresa e as configurações e devolve as
///     linhas do cupom. Não fala com a impressora: dá para a tela pedir a
///     pré-visualização sem papel saindo.
///  2. <b>Renderização</b> — vira um desenho de página fixa, na própria máquina
///     (<see cref="ReceiptRenderer"/>).
///  3. <b>Envio</b> — manda para a fila de impressão do Windows.
/// </remarks>
public sealed class ReceiptPrinter
{
    private readonly PdvHibrido.Core.Operations.ISaleService _sales;
    private readonly ICompanyService _company;
    private readonly IReceiptSettingsService _settings;
    private readonly PdvHibrido.Core.Fiscal.IFiscalService _fiscal;

    public ReceiptPrinter(PdvHibrido.Core.Operations.ISaleService sales, ICompanyService company,
                          IReceiptSettingsService settings, PdvHibrido.Core.Fiscal.IFiscalService fiscal)
    {
        _sales = sales;
        _company = company;
        _settings = settings;
        _fiscal = fiscal;
    }

    /// <summary>O serviço fiscal usado para localizar a NFC-e das vendas.</summary>
    public PdvHibrido.Core.Fiscal.IFiscalService Fiscal => _fiscal;

    /// <summary>O id da última venda registrada por <see cref="RememberSale"/>.</summary>
    public int? LastSaleId { get; private set; }

    public void RememberSale(int saleId) => LastSaleId = saleId;

    public Task<ReceiptSettings> GetSettingsAsync() => _settings.GetAsync();

    /// <summary>
    /// Imprime o cupom da venda — ou reimprime, marcando isso no cabeçalho.
    /// </summary>
    public async Task<OpResult> PrintSaleAsync(int saleId, bool reprint = false)
    {
        try
        {
            var receipt = await BuildSaleReceiptAsync(saleId, reprint);
            // A missing sale is returned as a failure result, not an exception, so callers handle
            // both cases the same way.
            if (receipt is null) return OpResult.Fail("Venda nao encontrada para imprimir o cupom.");

            // The sale number becomes the job description shown in the Windows queue.
            return await PrintAsync(receipt.Lines, receipt.Settings, $"Cupom {receipt.Sale.SaleNumber}");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Falha ao montar o cupom da venda {SaleId}", saleId);
            return OpResult.Fail("Nao foi possivel imprimir o cupom: " + ex.Message);
        }
    }

    /// <summary>
    /// Monta o cupom de uma venda sem mandar nada para o papel: é o que a tela usa
    /// para mostrar o cupom numa janela e deixar as configurações serem conferidas
    /// em cima do que realmente vai sair.
    /// </summary>
    public async Task<SaleReceipt?> BuildSaleReceiptAsync(int saleId, bool reprint = false)
    {
        var sale = await _sales.GetAsync(saleId);
        if (sale is null) return null;

        var company  = await _company.GetAsync();
        var settings = await _settings.GetAsync();
        // Looked up on every build, so a note authorized after the sale turns a reprint into the
        // NFC-e layout.
        var fiscal   = await FindAuthorizedAsync(saleId);

        // A venda com NFC-e autorizada sai no modelo da NFC-e; as demais, no
        // cupom comum.
        var lines = fiscal is null
            ? ReceiptBuilder.Build(ReceiptData.FromSale(sale, company, reprint), settings)
            : NfceReceipt.Build(sale, company, fiscal, settings);
        return new SaleReceipt(sale, lines, settings);
    }

    /// <summary>
    /// A NFC-e autorizada da venda — a que entra no cupom como documento fiscal.
    /// Uma nota em qualquer outra situação não entra.
    /// </summary>
    private async Task<PdvHibrido.Core.Entities.FiscalDocument?> FindAuthorizedAsync(int saleId)
    {
        try
        {
            var document = await _fiscal.GetBySaleAsync(saleId);
            // Any status other than Authorized, or no document at all, means the plain receipt is
            // used.
            return document?.Status == PdvHibrido.Core.Fiscal.FiscalDocumentStatus.Authorized ? document : null;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Falha ao consultar a NFC-e da venda {SaleId}", saleId);
            return null;
        }
    }

    /// <summary>Monta o cupom de um fechamento de caixa a partir do relatório já calculado.</summary>
    public async Task<(System.Collections.Generic.IReadOnlyList<ReceiptLine> Lines, ReceiptSettings Settings)>
        BuildCashReportAsync(CashReport report)
    {
        var company  = await _company.GetAsync();
        var settings = await _settings.GetAsync();
        return (CashReportReceipt.Build(report, company, settings), settings);
    }

    /// <summary>
    /// Monta o cupom de uma comanda, com o nome do cliente informado à parte.
    /// </summary>
    public async Task<(System.Collections.Generic.IReadOnlyList<ReceiptLine> Lines, ReceiptSettings Settings)>
        BuildComandaAsync(Core.Entities.Comanda comanda, string customerName)
    {
        var company  = await _company.GetAsync();
        var settings = await _settings.GetAsync();
        return (ComandaReceipt.Build(comanda, customerName, company, settings, DateTimeOffset.Now), settings);
    }

    /// <summary>Imprime o relatório de fechamento de caixa.</summary>
    public async Task<OpResult> PrintCashReportAsync(CashReport report)
    {
        try
        {
            var (lines, settings) = await BuildCashReportAsync(report);

            return await PrintAsync(lines, settings, $"Caixa {report.Register.Id}");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Falha ao montar o relatorio do caixa {CashId}", report.Register.Id);
            return OpResult.Fail("Não foi possível imprimir o relatório: " + ex.Message);
        }
    }

    /// <summary>Cupom de teste da tela de Configurações — usa as dimensões ainda não salvas.</summary>
    public async Task<OpResult> PrintSampleAsync(ReceiptSettings settings)
    {
        var company = await _company.GetAsync();

        var lines = ReceiptBuilder.Build(ReceiptData.Sample(company), settings);
        return await PrintAsync(lines, settings, "Cupom de teste");
    }

    /// <summary>
    /// Manda o cupom para a impressora — em outra thread, porque o envio anda
    /// devagar e a tela não pode esperar. Falhas voltam como <see cref="OpResult"/>.
    /// </summary>
    public static Task<OpResult> PrintAsync(System.Collections.Generic.IReadOnlyList<ReceiptLine> lines,
                                            ReceiptSettings settings, string jobName)
    {
        // RunContinuationsAsynchronously keeps the caller's await from resuming on the print
        // thread; without it the continuation would run inline inside SetResult on this
        // short-lived STA thread.
        var done = new TaskCompletionSource<OpResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            // The thread body always ends in SetResult, on success or in the catch, so the
            // returned task always completes and never faults.
            try { done.SetResult(PrintCore(lines, settings.Normalized(), jobName)); }
            catch (Exception ex)
            {
                Log.Warning(ex, "Falha ao imprimir {Job}", jobName);
                var name = string.IsNullOrWhiteSpace(settings.PrinterName)
                    ? "padrao do Windows"
                    : $"'{settings.PrinterName}'";
                done.SetResult(OpResult.Fail($"Nao foi possivel imprimir na impressora {name}: {ex.Message}"));
            }
        })
        { IsBackground = true, Name = "ReceiptPrint" };
        // The WPF print path (DrawingVisual, XpsDocumentWriter) needs an STA thread, so a
        // dedicated thread is started instead of the thread pool, which is MTA.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    /// <summary>As impressoras instaladas neste computador.</summary>
    public static IReadOnlyList<string> ListPrinters()
    {
        try
        {
            using var server = new LocalPrintServer();
            // Lists local and connected queues, the same set FindQueue searches, so any name
            // picked from this list can be found again.
            return server
                .GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                .Select(q => q.FullName)
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Falha ao listar impressoras");
            // An enumeration error yields an empty list and never throws to the screen.
            return Array.Empty<string>();
        }
    }

    /// <summary>Nome da impressora padrão do Windows, ou null.</summary>
    public static string? DefaultPrinterName()
    {
        try
        {
            using var queue = LocalPrintServer.GetDefaultPrintQueue();
            return queue.FullName;
        }
        catch { return null; }
    }

    private static OpResult PrintCore(IReadOnlyList<ReceiptLine> lines, ReceiptSettings settings, string jobName)
    {
        using var server = new LocalPrintServer();

        // Impressora vazia no cadastro = padrão do Windows.
        var queue = settings.PrinterName is null
            ? LocalPrintServer.GetDefaultPrintQueue()
            : FindQueue(server, settings.PrinterName);

        // The message quotes the configured name because it is the lookup that found no queue.
        if (queue is null)
            return OpResult.Fail($"Impressora '{settings.PrinterName}' nao encontrada. Confira em Cupom / Impressao.");

        // Disposes the chosen queue however the job ends, including the early offline return.
        using (queue)
        {
            if (queue.IsOffline || queue.IsNotAvailable)
                return OpResult.Fail($"A impressora '{queue.FullName}' esta offline. Verifique se esta ligada e conectada.");

            var (drawing, pageSize) = ReceiptRenderer.Render(lines, settings);

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen()) dc.DrawDrawing(drawing);
            // The clone leaves the queue's own default ticket untouched while page size,
            // orientation and copy count are overridden for this job.
            var ticket = queue.DefaultPrintTicket.Clone();
            // The page is sized to the rendered receipt, so the media is exactly the roll width by
            // the drawn height, with no scaling.
            ticket.PageMediaSize      = new PageMediaSize(pageSize.Width, pageSize.Height);
            ticket.PageOrientation    = PageOrientation.Portrait;
            ticket.CopyCount          = 1; // as cópias saem por jobs repetidos, não pelo ticket

            // Each copy is a separate XPS job under the same description; with Copies at zero or
            // below the loop never runs, yet the result still reports the receipt as sent.
            for (var copy = 0; copy < settings.Copies; copy++)
            {
                queue.CurrentJobSettings.Description = jobName;
                // A new writer is created per copy, since each Write call submits its own job.
                var writer = PrintQueue.CreateXpsDocumentWriter(queue);
                writer.Write(new SinglePagePaginator(visual, pageSize), ticket);
            }
            return OpResult.Ok($"Cupom enviado para {queue.FullName}.");
        }
    }

    /// <summary>
    /// Acha a impressora pelo nome cadastrado — aceita o nome completo ou o nome
    /// da fila no Windows (comparação sem caixa).
    /// </summary>
    internal static PrintQueue? FindQueue(LocalPrintServer server, string name)
    {
        PrintQueue? found = null;
        // Only the first queue matching by full name or short name is kept; every other enumerated
        // queue is disposed here, and ownership of the match passes to the caller.
        foreach (var queue in server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections }))
        {
            if (found is null
                && (string.Equals(queue.FullName, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(queue.Name, name, StringComparison.OrdinalIgnoreCase)))
                found = queue;
            else
                queue.Dispose();
        }
        return found;
    }
}
