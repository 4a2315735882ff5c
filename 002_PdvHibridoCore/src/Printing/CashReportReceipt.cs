/*
 * Builds the printable lines of a cash register report, either the closing or a partial one, from
 * a CashReport, an optional company and optional settings. Build takes its column width and final
 * feed count from the normalized settings. It then appends blocks in a fixed order: header,
 * identification, drawer cash, sales, payments, top products, movements, notes, signatures when
 * closed, and footer. All blocks go through local helpers that write into one shared list and
 * share that width. Optional rows and whole sections are left out when they have nothing to show.
 */
using System.Globalization;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Operations;

namespace PdvHibrido.Core.Printing;

/// <summary>
/// Monta o comprovante em texto do fechamento (ou relatorio parcial) de
/// caixa. Funcao pura, sem dependencia de UI nem de impressao; os valores
/// sao formatados em pt-BR.
///
/// Linha do "(=) ESPERADO NA GAVETA": o saldo que o operador tera de contar;
/// depois de fechado, ha tambem a "Contado" e a "Diferenca" registradas no
/// fechamento.
/// </summary>
public static class CashReportReceipt
{
    /// <summary>
    /// One fixed culture for dates and counts, so the receipt text does not vary with the machine's
    /// culture.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    public static IReadOnlyList<ReceiptLine> Build(
        CashReport report,
        Company? company,
        ReceiptSettings? settings)
    {
        // cols drives every wrap, rule and column layout below; s is read again only for FeedLines
        // at the footer.
        ReceiptSettings s = settings.Normalized();
        int cols = s.Columns;
        var lines = new List<ReceiptLine>();
        // Shorthand so every amount in the report goes through the same ReceiptBuilder.Money
        // formatting.
        Func<decimal, string> m = ReceiptBuilder.Money;

        // --- Cabecalho ---
        string? name = company == null
            ? null
            : string.IsNullOrWhiteSpace(company.TradeName) ? company.LegalName : company.TradeName;
        // The trade name is used unless it is blank, then the legal name. With no company the name
        // is null and Center adds no line.
        Center(name?.ToUpper(PtBr), bold: true);
        // Large text is used only when half the width is at least 20 columns: 48 columns gives 24,
        // so large; 32 gives 16, so normal. Center then wraps at cols / 2.
        Center(report.IsClosed ? "FECHAMENTO DE CAIXA" : "RELATORIO PARCIAL DE CAIXA", bold: true, large: cols / 2 >= 20);

        // --- Identificacao ---
        Rule();
        Pair($"Caixa #{report.Register.Id}", report.IsClosed ? "FECHADO" : "ABERTO");
        Text("Operador: " + report.OperatorName);
        Pair("Abertura", report.Register.OpenedAt.ToString("dd/MM/yyyy HH:mm", PtBr));
        // A closed register shows its closing time; an open one shows when this partial report was
        // generated.
        if (report.Register.ClosedAt.HasValue)
        {
            Pair("Fechamento", report.Register.ClosedAt.Value.ToString("dd/MM/yyyy HH:mm", PtBr));
        }
        else
        {
            Pair("Emitido em", report.GeneratedAt.ToString("dd/MM/yyyy HH:mm", PtBr));
        }

        // --- Gaveta em dinheiro ---
        Section("DINHEIRO NA GAVETA");
        Pair("(+) Abertura", m(report.Opening));
        Pair("(+) Vendas em dinheiro", m(report.CashReceived));
        // Each optional drawer row prints only when its amount is positive.
        if (report.ChangeGiven > 0)
        {
            Pair("(-) Troco", m(report.ChangeGiven));
        }

        if (report.Supplies > 0)
        {
            Pair("(+) Suprimentos", m(report.Supplies));
        }

        // Unlike its neighbours, this row prints whenever the amount is nonzero, negative values
        // included.
        if (report.ReceivableReceipts != 0)
        {
            Pair("(+) Recebimentos de fiado", m(report.ReceivableReceipts));
        }

        if (report.Withdrawals > 0)
        {
            Pair("(-) Sangrias", m(report.Withdrawals));
        }

        if (report.CashRefunds > 0)
        {
            Pair("(-) Devolucoes em dinheiro", m(report.CashRefunds));
        }

        // The expected balance comes from the report as is; it is not summed from the rows printed
        // above.
        Pair("(=) ESPERADO NA GAVETA", m(report.ExpectedBalance), emphasise: true);
        // The counted and difference rows appear only for a closed report that has a reported
        // amount. The pattern also unwraps the nullable value.
        if (report.IsClosed && report.Reported is decimal reported)
        {
            Pair("Contado no fechamento", m(reported), emphasise: true);
            // A missing difference counts as zero and is labelled as matching. The sign picks the
            // label: 5.00 gives "sobra", -3.50 gives "falta". The signed value is formatted.
            decimal diff = report.Difference ?? 0m;
            Pair(
                diff == 0 ? "Diferenca (confere)" : (diff > 0 ? "Diferenca (sobra)" : "Diferenca (falta)"),
                m(diff),
                emphasise: true);
        }

        // --- Vendas ---
        Section("VENDAS");
        Pair("Quantidade", report.SalesCount.ToString(PtBr));
        Pair("Total vendido", m(report.SalesTotal), emphasise: true);
        if (report.DiscountTotal > 0)
        {
            Pair("Descontos concedidos", m(report.DiscountTotal));
        }

        Pair("Ticket medio", m(report.AverageTicket));
        if (report.CancelledCount > 0)
        {
            // The label carries the number of cancelled sales; the amount is their total.
            Pair($"Canceladas ({report.CancelledCount})", m(report.CancelledTotal));
        }

        // --- Por forma de pagamento ---
        if (report.Payments.Count > 0)
        {
            Section("POR FORMA DE PAGAMENTO");
            foreach (CashPaymentTotal p in report.Payments)
            {
                Pair($"{p.Name} ({p.Count})", m(p.Amount));
            }

            // Fees print only inside the payments section, so they are omitted whenever there are
            // no payment lines.
            if (report.FeesTotal > 0)
            {
                Pair("Taxas estimadas", m(report.FeesTotal));
            }
        }

        // --- Mix de produtos ---
        if (report.TopProducts.Count > 0)
        {
            Section("PRODUTOS MAIS VENDIDOS");
            foreach (CashProductTotal product in report.TopProducts)
            {
                // Products sold by weight use KG and the rest UN. The description gets its own
                // wrapped line, then an indented quantity and amount row.
                string qty = ReceiptBuilder.FormatQuantity(product.Quantity, product.SoldByWeight ? "KG" : "UN");
                Text(product.Description);
                Pair("  " + qty, m(product.Amount));
            }
        }

        // --- Movimentacoes ---
        IReadOnlyList<CashMovementLine> movements = report.Movements.Where(mov => mov.Amount != 0).ToList();
        // Zero-amount movements have already been dropped, so the section is skipped when all of
        // them were zero.
        if (movements.Count > 0)
        {
            Section("MOVIMENTACOES");
            foreach (CashMovementLine mov in movements)
            {
                // The sign is written explicitly and the absolute value is formatted: an amount of
                // -20 prints as "-" followed by the formatted 20.
                Pair(
                    mov.At.ToString("dd/MM HH:mm", PtBr) + " " + mov.Kind,
                    (mov.Amount > 0 ? "+" : "-") + m(Math.Abs(mov.Amount)));
                // The description is printed only when it adds something beyond the kind, compared
                // case-insensitively.
                if (!string.IsNullOrWhiteSpace(mov.Description) &&
                    !string.Equals(mov.Description, mov.Kind, StringComparison.OrdinalIgnoreCase))
                {
                    Text("  " + mov.Description);
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(report.Register.Notes))
        {
            Section("OBSERVACOES");
            Text(report.Register.Notes!);
        }

        if (report.IsClosed)
        {
            // Linhas de assinatura do fechamento.
            Rule();
            // Two blank lines leave writing space above each signature rule. Each rule is capped
            // at 32 characters on wide paper.
            lines.Add(new ReceiptLine(string.Empty, ReceiptAlign.Left));
            lines.Add(new ReceiptLine(string.Empty, ReceiptAlign.Left));
            Center(new string('_', Math.Min(cols, 32)));
            Center("Assinatura do operador");
            lines.Add(new ReceiptLine(string.Empty, ReceiptAlign.Left));
            lines.Add(new ReceiptLine(string.Empty, ReceiptAlign.Left));
            Center(new string('_', Math.Min(cols, 32)));
            Center("Assinatura do responsavel");
        }

        // --- Rodape ---
        Rule();
        Center("NAO E DOCUMENTO FISCAL");
        // Feed lines are appended after the footer; a count of zero adds none.
        for (int i = 0; i < s.FeedLines; i++)
        {
            lines.Add(new ReceiptLine(string.Empty, ReceiptAlign.Left));
        }

        return lines;

        // Blank or null text adds nothing. Wrapping uses half the width for large text, so one
        // call may add several lines.
        void Center(string? text, bool bold = false, bool large = false)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            foreach (string piece in ReceiptBuilder.Wrap(text, large ? cols / 2 : cols))
            {
                lines.Add(new ReceiptLine(piece, ReceiptAlign.Center, Bold: bold, Large: large));
            }
        }

        void Text(string text, bool bold = false)
        {
            foreach (string piece in ReceiptBuilder.Wrap(text, cols))
            {
                lines.Add(new ReceiptLine(piece, ReceiptAlign.Left, Bold: bold));
            }
        }

        // Always adds exactly one line, with left and right texts joined to the full width;
        // emphasis is rendered as bold.
        void Pair(string left, string right, bool emphasise = false) =>
            lines.Add(new ReceiptLine(ReceiptBuilder.Columns(left, right, cols), ReceiptAlign.Left, Bold: emphasise));

        void Rule() => lines.Add(new ReceiptLine(new string('-', cols), ReceiptAlign.Left));

        // Every section starts with a dashed rule and then a bold title.
        void Section(string title)
        {
            Rule();
            Text(title, bold: true);
        }
    }
}
