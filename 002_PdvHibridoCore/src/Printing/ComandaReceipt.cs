using System.Globalization;
using PdvHibrido.Core.Entities;

namespace PdvHibrido.Core.Printing;

/// <summary>
/// Line-by-line description of the comanda ("confer\u00eancia") ticket - the paper the attendant prints
/// to let the customer confirm the items before settling the bill.
///
/// <para>
/// It is a review copy, not a fiscal document: there is no payment line, no NFC-e key and machine-fiscal
/// is not involved - it cannot be sent to the SEFAZ. The title and footer repeat, in loud letters, that
/// this paper is not proof of payment, so a customer is never misled into believing the bill was settled.
/// </para>
///
/// <para>
/// The column math is the same as <see cref="NfceReceipt"/> (Faixa A, 48 columns on a 80 mm paper): each
/// item occupies one line for the identification and one for the quantity, unit price and line total.
/// </para>
/// </summary>
public static class ComandaReceipt
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Returns the receipt lines for <paramref name="comanda"/> with its live items.</summary>
    /// <param name="customerName">Bound customer's name, when the comanda has one.</param>
    public static IReadOnlyList<ReceiptLine> Build(Comanda comanda, string? customerName, Company company, ReceiptSettings settings, DateTimeOffset now)
    {
        // Every size below is read from the clamped copy, so Columns is always within 24..96 even
        // when the stored settings are out of range.
        var s = settings.Normalized();
        var cols = s.Columns;
        var lines = new List<ReceiptLine>();
        var money = ReceiptBuilder.Money;

        void Rule() => lines.Add(new ReceiptLine(new string('-', cols)));

        void Center(string? text, bool bold = false, bool large = false)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            // Large lines wrap at half the width because each glyph takes two columns.
            foreach (var l in ReceiptBuilder.Wrap(text, large ? cols / 2 : cols))
                lines.Add(new ReceiptLine(l, ReceiptAlign.Center, bold, large));
        }

        void Left(string text, bool bold = false)
        {
            foreach (var l in ReceiptBuilder.Wrap(text, cols)) lines.Add(new ReceiptLine(l, ReceiptAlign.Left, bold));
        }

        void Pair(string left, string right, bool bold = false)
            => lines.Add(new ReceiptLine(ReceiptBuilder.Columns(left, right, cols), ReceiptAlign.Left, bold));

        // ------------------------------------------------------------------ header
        Center((company == null
            ? null
            : string.IsNullOrWhiteSpace(company.TradeName) ? company.LegalName : company.TradeName)?.ToUpper(PtBr), bold: true);
        Center("CONFERENCIA DE COMANDA", bold: true);
        Rule();

        // Large text is double width, so it gets half the columns. At 48 columns that is 24; at
        // the 24-column minimum it would be 12, so large text is used only when at least 12
        // columns remain.
        Center("COMANDA " + comanda.DisplayNumber, bold: true, large: cols / 2 >= 12);
        if (!string.IsNullOrWhiteSpace(comanda.Label)) Center(comanda.Label);
        if (!string.IsNullOrWhiteSpace(customerName)) Left("Cliente: " + customerName);

        Pair("Aberta em", comanda.OpenedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm", PtBr));
        Pair("Emitida em", now.ToLocalTime().ToString("dd/MM/yyyy HH:mm", PtBr));
        Rule();

        // --------------------------------------------------------------- items
        var items = comanda.Items.Where(i => i.VoidedAt == null).OrderBy(i => i.AddedAt).ToList();
        foreach (var it in items)
        {
            Left(it.Description);
            var unit = it.SoldByWeight ? "KG" : "UN";
            var qty = $"  {ReceiptBuilder.FormatQuantity(it.Quantity, unit)} x {money(it.UnitPrice)}";
            Pair(qty, money(it.LineTotal));
            if (!string.IsNullOrWhiteSpace(it.Notes)) Left("  obs: " + it.Notes);
        }
        // An empty comanda still prints a body line, so the ticket never shows two rules with
        // nothing between them.
        if (items.Count == 0) Center("(sem itens)");
        Rule();

        // -------------------------------------------------------------- totals
        Left($"Itens: {items.Count}");
        // Subtotal and discount lines appear only when a discount exists; otherwise TOTAL alone
        // carries the amount.
        if (comanda.DiscountAmount > 0)
        {
            Pair("Subtotal", money(comanda.Subtotal));
            Pair("Desconto", "-" + money(comanda.DiscountAmount));
        }

        // This reuses the large-text test from the header. At 48 columns the total is laid out in
        // 24 double-width columns; below that it stays normal size and spans the full width.
        lines.Add(new ReceiptLine(
            ReceiptBuilder.Columns("TOTAL R$", money(comanda.Total), cols / 2 >= 12 ? cols / 2 : cols),
            ReceiptAlign.Left,
            Bold: true,
            Large: cols / 2 >= 12));

        Rule();
        Center("Confira os itens antes de pagar.");
        Center("Este papel nao e comprovante de pagamento.");
        Center("NAO E DOCUMENTO FISCAL", bold: true);

        // The blank lines at the end move the last printed text past the tear bar.
        for (var i = 0; i < s.FeedLines; i++) lines.Add(new ReceiptLine(string.Empty));

        return lines;
    }
}
