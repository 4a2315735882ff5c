/*
 * Builds a printable customer statement as a WPF FlowDocument from one customer and a list of
 * receivables, measured against a given instant `now`. It filters and sorts the open receivables,
 * computes the open, overdue and not-yet-due totals from them, and places the customer's contact
 * block beside a summary block. It then adds an open-accounts table and a table of settlements
 * from the last 90 days. Each section falls back to a single muted line when it has no rows.
 */
using System.Windows;
using System.Windows.Documents;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;

namespace PdvHibrido.App.Printing;

/// <summary>Extrato de um cliente: contas em aberto e pagamentos recentes.</summary>
public static class CustomerStatementDocument
{
    private const int PaymentsDays = 90;

    public static string Title(Customer customer) => $"Extrato do cliente — {customer.Nome}";

    public static FlowDocument Build(Customer customer, IReadOnlyList<Receivable> receivables, DateTimeOffset now, Size page, Thickness padding)
    {
        var document = PrintBlocks.NewDocument(page, padding);
        // Usable content width. The variable-width columns below are derived from it.
        var width = page.Width - padding.Left - padding.Right;
        document.Blocks.Add(PrintBlocks.Heading(Title(customer)));

        // Only Pending or Partial receivables with a positive open amount count. They are sorted
        // by due date, so the oldest due date is listed first.
        var open = receivables
            .Where(r => r.Status is FinancialAccountStatus.Pending or FinancialAccountStatus.Partial
                        && r.OpenAmount > 0)
            .OrderBy(r => r.DueDate)
            .ToList();
        // Dates are compared as local calendar days. A receivable due today is not overdue: it
        // counts as "A vencer" both here and in the Situação column.
        var today = now.ToLocalTime().Date;
        var overdue = open.Where(r => r.DueDate.ToLocalTime().Date < today).Sum(r => r.OpenAmount);
        var total = open.Sum(r => r.OpenAmount);

        var rows = new Section();
        rows.Blocks.Add(new Paragraph(new Run("CLIENTE")) { FontSize = 9, Foreground = PrintBlocks.Muted, Margin = new Thickness(0, 0, 0, 2) });
        rows.Blocks.Add(new Paragraph(new Run(customer.Nome)) { FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0) });
        // Each candidate line becomes null or empty when all of its parts are blank, so the final
        // Where drops it instead of printing an empty paragraph.
        foreach (var detail in new[]
                 {
                     string.IsNullOrWhiteSpace(customer.CpfCnpj) ? null : $"CPF/CNPJ {customer.CpfCnpj}",
                     string.Join("  ·  ", new[] { customer.Telefone, customer.Email }.Where(s => !string.IsNullOrWhiteSpace(s))),
                     string.Join(", ", new[] { customer.Endereco, customer.Numero, customer.Bairro, customer.Cidade }.Where(s => !string.IsNullOrWhiteSpace(s)))
                 }.Where(d => !string.IsNullOrWhiteSpace(d)))
        {
            // The null-forgiving operator is sound here because the Where above removed null
            // entries.
            rows.Blocks.Add(new Paragraph(new Run(detail!)) { Foreground = PrintBlocks.Muted, Margin = new Thickness(0, 1, 0, 0) });
        }

        var info = new List<(string Label, string Value)>
        {
            ("Emitido em", now.ToLocalTime().ToString("dd/MM/yyyy HH:mm", PrintBlocks.PtBr)),
            ("Total em aberto", PrintBlocks.Money(total)),
            ("Vencido", PrintBlocks.Money(overdue)),
            ("A vencer", PrintBlocks.Money(total - overdue))
        };
        if (customer.LimiteCredito > 0)
        {
            info.Add(("Limite de crédito", PrintBlocks.Money(customer.LimiteCredito)));
            // Clamped at zero. For example, a limit of 500 and 650 open gives 0 rather than -150.
            info.Add(("Limite disponível", PrintBlocks.Money(Math.Max(0, customer.LimiteCredito - total))));
        }
        document.Blocks.Add(PrintBlocks.SideBySide(width, rows, PrintBlocks.InfoBlock(info)));

        document.Blocks.Add(SectionTitle("Contas em aberto"));
        if (open.Count == 0)
        {
            document.Blocks.Add(new Paragraph(new Run("Nenhuma conta em aberto. Obrigado!"))
            {
                Foreground = PrintBlocks.Muted
            });
        }
        else
        {
            var columns = new[] { "Número", "Emissão", "Vencimento", "Descrição", "Original", "Em aberto", "Situação" };
            // The description column absorbs the remaining width. With a width of 700, the fixed
            // columns sum to 480, so Descrição gets 700 - 480 - 4 = 216.
            var widths = new[] { 75.0, 70, 75, width - 75 - 70 - 75 - 80 - 80 - 100 - 4, 80, 80, 100 };
            var rowsOpen = open.Select(r => new[]
            {
                r.Number,
                r.IssueDate.ToLocalTime().ToString("dd/MM/yyyy", PrintBlocks.PtBr),
                r.DueDate.ToLocalTime().ToString("dd/MM/yyyy", PrintBlocks.PtBr),
                r.Description,
                PrintBlocks.Money(r.OriginalAmount),
                PrintBlocks.Money(r.OpenAmount),
                r.DueDate.ToLocalTime().Date < today ? $"Vencida há {(int)(today - r.DueDate.ToLocalTime().Date).TotalDays}d" : "A vencer"
            });
            document.Blocks.Add(PrintBlocks.ItemsTable(columns, widths, rowsOpen, rightFrom: 4));
            document.Blocks.Add(PrintBlocks.Totals(width, ("Total em aberto", PrintBlocks.Money(total), true)));
        }

        // The window is the exact instant 90 days before `now`, not a calendar-day boundary.
        // Settlements are taken from every receivable passed in, including ones no longer open,
        // and are listed newest first.
        var since = now.AddDays(-PaymentsDays);
        var payments = receivables
            .SelectMany(r => r.Settlements.Select(s => (Receivable: r, Settlement: s)))
            .Where(x => x.Settlement.SettledAt >= since)
            .OrderByDescending(x => x.Settlement.SettledAt)
            .ToList();
        document.Blocks.Add(SectionTitle($"Pagamentos dos últimos {PaymentsDays} dias"));
        if (payments.Count == 0)
        {
            document.Blocks.Add(new Paragraph(new Run("Nenhum pagamento no período."))
            {
                Foreground = PrintBlocks.Muted
            });
        }
        else
        {
            var columns = new[] { "Data", "Conta", "Descrição", "Forma", "Valor" };
            // Same pattern as the open table. The fixed columns sum to 365, so a width of 700
            // leaves 335 for Descrição.
            var widths = new[] { 95.0, 80, width - 95 - 80 - 100 - 90, 100, 90 };
            var rowsPay = payments.Select(x => new[]
            {
                x.Settlement.SettledAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm", PrintBlocks.PtBr),
                x.Receivable.Number,
                x.Receivable.Description,
                EnumLabels.Payment(x.Settlement.Method),
                PrintBlocks.Money(x.Settlement.Amount)
            });
            document.Blocks.Add(PrintBlocks.ItemsTable(columns, widths, rowsPay, rightFrom: 4));
            // The total covers only the settlements listed in the window, not all-time payments.
            document.Blocks.Add(PrintBlocks.Totals(width, ("Total pago no período", PrintBlocks.Money(payments.Sum(x => x.Settlement.Amount)), true)));
        }

        document.Blocks.Add(PrintBlocks.Signatures("Recebi este extrato", "Data"));
        return document;
    }

    private static Paragraph SectionTitle(string text) => new(new Run(text))
    {
        FontSize = 12,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 12, 0, 4)
    };
}
