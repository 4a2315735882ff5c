using System.Globalization;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;
using PdvHibrido.Core.Fiscal;

namespace PdvHibrido.Core.Printing;

/// <summary>
/// Line by line description of the NFC-e DANFE, to be printed on a thermal paper.
///
/// The receipt is built only from data already stored (sale, company and fiscal document) -
/// nothing in this class ever calls the SEFAZ.
///
/// NO cuts, NO printer commands. The line vector is plain data, handed to a printer driver or
/// rendered graphically - so the columns line up in the right font and on the right paper.
/// </summary>
public static class NfceReceipt
{
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Returns the receipt lines for <paramref name="sale"/>, its <paramref name="document"/>, <paramref name="company"/> and <paramref name="settings"/>.</summary>
    public static IReadOnlyList<ReceiptLine> Build(
        Sale sale,
        Company company,
        FiscalDocument document,
        ReceiptSettings settings)
    {
        // Work on the clamped copy so the column count and feed lines stay within Normalized's
        // limits.
        var s = settings.Normalized();
        var cols = s.Columns;
        var lines = new List<ReceiptLine>();
        var money = ReceiptBuilder.Money;

        void Rule() => lines.Add(new ReceiptLine(new string('-', cols)));

        // Center and left column helpers 
        void Centered(string? text, bool bold = false)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            foreach (var l in ReceiptBuilder.Wrap(text, cols))
                lines.Add(new ReceiptLine(l, ReceiptAlign.Center, bold));
        }

        void Left(string text, bool bold = false)
        {
            foreach (var l in ReceiptBuilder.Wrap(text, cols)) lines.Add(new ReceiptLine(l, ReceiptAlign.Left, bold));
        }

        void Pair(string left, string right, bool bold = false)
            => lines.Add(new ReceiptLine(ReceiptBuilder.Columns(left, right, cols), ReceiptAlign.Left, bold));

        // -------------------------------------------------------------- header
        var tradeName = string.IsNullOrWhiteSpace(company.TradeName) ? company.LegalName : company.TradeName;
        Centered(tradeName?.ToUpper(PtBr), bold: true);
        // The legal name gets its own line only when it differs from the name already printed,
        // ignoring case.
        if (!string.Equals(company.LegalName, tradeName, StringComparison.OrdinalIgnoreCase))
            Centered(company.LegalName);

        var ie = NfcePayloadBuilder.Digits(company.StateRegistration);
        // The IE is appended only when it has at least one digit, so an empty registration never
        // prints a bare "IE:".
        Centered("CNPJ: " + FormatDocument(company.Document) + (ie.Length > 0 ? "  IE: " + ie : string.Empty));
        if (Address(company) is { } address) Centered(address);
        Rule();

        // The retail layout (DANFE) identifies the document. Without this the paper of a 
        // homologation/contingency NFC-e would be undistinguishable from one of a legal value.
        Centered("DANFE NFC-e - Documento Auxiliar", bold: true);
        Centered("da Nota Fiscal de Consumidor Eletronica", bold: true);
        // Homologation and contingency are checked independently, so a document that is both
        // prints both warnings.
        if (document.Environment == FiscalEnvironment.Homologation)
        {
            Centered("EMITIDA EM AMBIENTE DE HOMOLOGACAO", bold: true);
            Centered("SEM VALOR FISCAL", bold: true);
        }

        if (document.Contingency)
        {
            Centered("EMITIDA EM CONTINGENCIA", bold: true);
            Centered("Pendente de autorizacao");
        }

        Rule();
        // --------------------------------------------------------------- items
        // Two lines per item + "CODE DESCRIPTION" / "  UN  PRICE TOTAL"
        Pair("# COD DESCRICAO", string.Empty, bold: false);
        Pair("     QTD UN x VL.UNIT", "VL.TOTAL", bold: false);
        Rule();

        var n = 0;
        // Items are sorted by Id so the sequence number n stays stable across reprints. n is three
        // digits ("001"), which holds up to 999 items without losing alignment.
        foreach (var it in sale.Items.OrderBy(i => i.Id))
        {
            n++;
            // If the product is not loaded, the code falls back to the product id and "Produto
            // #id", so an item line is never blank.
            var code = it.Product?.InternalCode ?? it.ProductId.ToString(CultureInfo.InvariantCulture);
            var description = it.Product?.Description ?? $"Produto #{it.ProductId}";
            foreach (var l in ReceiptBuilder.Wrap($"{n:D3} {code} {description}", cols))
                lines.Add(new ReceiptLine(l, ReceiptAlign.Left));

            // An item counts as KG when it is sold by weight or its unit type is KG; anything else
            // prints as UN.
            var un = it.Product?.SoldByWeight == true || it.Product?.UnitType == ProductUnitType.KG ? "KG" : "UN";
            Pair("     " + ReceiptBuilder.FormatQuantity(it.Quantity, un) + " x " + money(it.UnitPrice),
                money(it.TotalAmount));
        }

        Rule();
        // This counts item rows, not units. Three items of 2 kg each print "3".
        Pair("Qtd. total de itens", sale.Items.Count.ToString(PtBr));
        Pair("Valor total R$", money(sale.SubtotalAmount));
        if (sale.DiscountAmount > 0) Pair("Descontos R$", "-" + money(sale.DiscountAmount));
        Pair("Valor a pagar R$", money(sale.TotalAmount), bold: true);

        Pair("FORMA DE PAGAMENTO", "VALOR PAGO R$");
        foreach (var p in sale.Payments.OrderBy(p => p.Id))
            Pair(string.IsNullOrWhiteSpace(p.MethodName) ? EnumLabels.Payment(p.Method) : p.MethodName, money(p.Amount));
        if (sale.ChangeAmount > 0) Pair("Troco R$", money(sale.ChangeAmount));
        Rule();

        Centered("Consulte pela Chave de Acesso em", bold: true);
        Centered(document.ConsultUrl);
        Centered(FormatAccessKey(document.AccessKey));
        Rule();

        // A consumidor-final customer is treated as anonymous. A customer is identified only when
        // the document has exactly 11 digits (CPF) or 14 digits (CNPJ).
        var customer = sale.Customer is { IsConsumidorFinal: false } c ? c : null;
        var customerDoc = NfcePayloadBuilder.Digits(customer?.CpfCnpj);
        if (customerDoc.Length is 11 or 14)
        {
            Centered("CONSUMIDOR - " + (customerDoc.Length == 11 ? "CPF" : "CNPJ") + " " +
                     FormatDocument(customerDoc), bold: true);
            // customer is non-null here, because a null customer gives no digits and so cannot
            // reach 11 or 14.
            Centered(customer!.Nome);
        }
        else
        {
            Centered("CONSUMIDOR NAO IDENTIFICADO", bold: true);
        }

        Rule();
        // The time printed is the authorization time when there is one, otherwise the creation
        // time. Contingency documents have no authorization time yet.
        var issuedAt = document.AuthorizedAt ?? document.CreatedAt;
        Centered(
            "NFC-e n " + Padded(document.Number, 9) + " Serie " + Padded(document.Series, 3),
            bold: true);
        Centered(issuedAt.ToString("dd/MM/yyyy HH:mm:ss", PtBr));
        if (!string.IsNullOrWhiteSpace(document.Protocol)) Centered("Protocolo de autorizacao: " + document.Protocol);

        // QR code.
        if (!string.IsNullOrWhiteSpace(document.QrCodeUrl))
        {
            // Blank lines above and below keep the QR code's quiet zone clear of the surrounding
            // text.
            lines.Add(new ReceiptLine(string.Empty, ReceiptAlign.Left));
            lines.Add(new ReceiptLine(Text: string.Empty, Align: ReceiptAlign.Center, QrCode: document.QrCodeUrl));
            lines.Add(new ReceiptLine(string.Empty, ReceiptAlign.Left));
        }

        // -------------------------------------------------------------- footer
        Left("Venda " + sale.SaleNumber);
        // Footer text is split on line breaks; each piece is trimmed, and empty lines are dropped
        // before centering.
        foreach (var footerLine in (s.FooterText ?? string.Empty).Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
            Centered(footerLine);
        for (var i = 0; i < s.FeedLines; i++) lines.Add(new ReceiptLine(string.Empty));

        return lines;

        static string? Address(Company company)
        {
            var cityState = string.Join("/", new[] { company.City, company.State }.Where(x => !string.IsNullOrWhiteSpace(x)));
            var parts = new[] { company.Address, cityState }
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();
            return parts.Count == 0 ? null : string.Join(" - ", parts);
        }

        static string FormatDocument(string? value)
        {
            var digits = NfcePayloadBuilder.Digits(value);
            // CPF is formatted as 000.000.000-00 and CNPJ as 00.000.000/0000-00. Any other length
            // is printed trimmed, as entered.
            return digits.Length switch
            {
                11 => $"{digits[..3]}.{digits[3..6]}.{digits[6..9]}-{digits[9..]}",
                14 => $"{digits[..2]}.{digits[2..5]}.{digits[5..8]}/{digits[8..12]}-{digits[12..]}",
                _ => value?.Trim() ?? string.Empty
            };
        }
    }

    /// <summary>Returns the NFC-e access key split in 11 groups ("3333 3333 …"), the way the DANFE prints it.</summary>
    public static string FormatAccessKey(string? key)
    {
        var digits = NfcePayloadBuilder.Digits(key);
        // Only the digits are grouped. With 44 digits, (44+3)/4 gives 11 groups of 4; a shorter
        // key ends with a short group.
        if (digits.Length == 0) return string.Empty;

        return string.Join(
            " ",
            Enumerable.Range(0, (digits.Length + 3) / 4)
                .Select(i => digits.Substring(i * 4, Math.Min(4, digits.Length - i * 4))));
    }

    /// <summary>Returns the digits of <paramref name="value"/> left-padded with zeros up to <paramref name="width"/> (number / series).</summary>
    private static string Padded(string? value, int width)
    {
        var digits = NfcePayloadBuilder.Digits(value);
        // An empty value prints "-" rather than a run of zeros. "12" with width 9 becomes
        // "000000012"; values longer than the width are not cut.
        return digits.Length == 0 ? "-" : digits.PadLeft(width, '0');
    }
}
