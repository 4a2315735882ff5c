/*
 * Prints shelf labels on a dedicated STA thread and reports the outcome as an OpResult through a
 * task. PrintAsync starts the thread, which normalizes the settings and runs PrintCore. Any
 * exception is logged and turned into a failed result, so the task does not fault. PrintCore
 * renders the pages, picks the named or default queue and turns away offline queues. It then sets
 * the page size to the label plan's size and writes each page as a visual in one batch.
 */
using System.Printing;
using System.Threading;
using System.Windows.Media;
using System.Windows.Xps;
using PdvHibrido.Core.Operations;
using PdvHibrido.Core.Printing;
using Serilog;

namespace PdvHibrido.App.Printing;

/// <summary>
/// Imprime etiquetas de gôndola com o mesmo desenho da pré-visualização
/// (<see cref="ShelfLabelRenderer.Pages"/>), uma página por folha ou etiqueta.
/// </summary>
public static class ShelfLabelPrinter
{
    /// <summary>Envia em uma thread STA própria, como o cupom; falhas voltam como <see cref="OpResult"/>.</summary>
    public static Task<OpResult> PrintAsync(IReadOnlyList<ShelfLabelContent> labels, ShelfLabelSettings settings, string jobName)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from resuming on the print thread
        // when SetResult is called.
        var done = new TaskCompletionSource<OpResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { done.SetResult(PrintCore(labels, settings.Normalized(), jobName)); }
            catch (Exception ex)
            {
                Log.Warning(ex, "Falha ao imprimir {Job}", jobName);
                done.SetResult(OpResult.Fail("Não foi possível imprimir as etiquetas: " + ex.Message));
            }
        })
        { IsBackground = true, Name = "ShelfLabelPrint" };
        // WPF printing and DrawingVisual need an STA thread; as a background thread it does not
        // keep the process alive at exit.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    private static OpResult PrintCore(IReadOnlyList<ShelfLabelContent> labels, ShelfLabelSettings settings, string jobName)
    {
        var pages = ShelfLabelRenderer.Pages(labels, settings);
        // An empty page list is reported as a failure, and this happens before any printer is
        // touched.
        if (pages.Count == 0) return OpResult.Fail("Nenhuma etiqueta para imprimir.");

        using var server = new LocalPrintServer();
        // A blank printer name uses the system's default queue; otherwise the named queue is
        // looked up on the local print server.
        var queue = string.IsNullOrWhiteSpace(settings.PrinterName)
            ? LocalPrintServer.GetDefaultPrintQueue()
            : ReceiptPrinter.FindQueue(server, settings.PrinterName);
        if (queue is null)
            return OpResult.Fail($"Impressora '{settings.PrinterName}' não encontrada. Confira em Etiquetas.");

        // The queue is disposed on every return from this block, including the offline case.
        using (queue)
        {
            if (queue.IsOffline || queue.IsNotAvailable)
                return OpResult.Fail($"A impressora '{queue.FullName}' está offline. Verifique se está ligada e conectada.");

            // The page size comes from the label plan, in DIPs. The ticket is a clone, so the
            // queue's own default ticket is not changed.
            var size = ShelfLabelRenderer.Plan(settings).SizeDip;
            var ticket = queue.DefaultPrintTicket.Clone();
            ticket.PageMediaSize = new PageMediaSize(size.Width, size.Height);
            ticket.PageOrientation = PageOrientation.Portrait;
            queue.CurrentJobSettings.Description = jobName;

            XpsDocumentWriter writer = PrintQueue.CreateXpsDocumentWriter(queue);
            // The same ticket is used for the batch and for each visual, so every page keeps the
            // label size.
            var collator = writer.CreateVisualsCollator(ticket, ticket);
            collator.BeginBatchWrite();
            foreach (var page in pages)
            {
                var visual = new DrawingVisual();
                using (var dc = visual.RenderOpen()) dc.DrawDrawing(page);
                collator.Write(visual, ticket);
            }
            collator.EndBatchWrite();
            // The message counts the labels passed in, not the pages: ten labels laid out on two
            // sheets still report ten labels.
            return OpResult.Ok(labels.Count == 1
                ? $"Etiqueta enviada para {queue.FullName}."
                : $"{labels.Count} etiquetas enviadas para {queue.FullName}.");
        }
    }
}
