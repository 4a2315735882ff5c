/*
 * Turns a purchase order or a goods receipt into a printable FlowDocument for a given page size
 * and padding, made from PrintBlocks pieces. Both builders use the same sequence: a numbered
 * heading, then a supplier panel beside a date and user info panel, an item grid, totals, optional
 * notes and two signature lines. The usable width is the page width minus the horizontal padding,
 * and it sizes the side-by-side panel, the totals table and the item grid's flexible product
 * column. Missing related data, such as a product, user, supplier or linked order, is printed with
 * placeholder text and does not stop the document from being built.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using PdvHibrido.Core.Entities;

namespace PdvHibrido.App.Printing;

/// <summary>Documentos de compra impressos — o pedido e a entrada de mercadoria, cada um numerado.</summary>
public static class PurchaseDocument
{
    public static string OrderTitle(PurchaseOrder order) => "Pedido de compra nº " + order.Number;
    public static string ReceiptTitle(GoodsReceipt receipt) => "Entrada de mercadoria nº " + receipt.Number;

    public static FlowDocument BuildOrder(PurchaseOrder order, Size page, Thickness padding)
    {
        var document = PrintBlocks.NewDocument(page, padding);
        var usable = page.Width - padding.Left - padding.Right;

        // Only a cancelled order gets the "CANCELADO" badge. Other statuses print the title alone.
        document.Blocks.Add(PrintBlocks.Heading(
            OrderTitle(order),
            order.Status == Core.Enums.PurchaseOrderStatus.Cancelled ? "CANCELADO" : null));

        var info = new List<(string, string)>
        {
            ("Data do pedido", order.OrderedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm", PrintBlocks.PtBr))
        };
        if (order.ExpectedAt is { } expected)
            info.Add(("Previsão de entrega", expected.ToLocalTime().ToString("dd/MM/yyyy", PrintBlocks.PtBr)));
        if (!string.IsNullOrEmpty(order.User?.Name))
            info.Add(("Comprador", order.User.Name));
        document.Blocks.Add(PrintBlocks.SideBySide(usable, SupplierBlock(order.Supplier), PrintBlocks.InfoBlock(info)));

        var headers = new[] { "Código", "Produto", "Un.", "Qtd", "Custo unit.", "Subtotal" };
        // The product column gets whatever the five fixed columns (365 in total) leave. For
        // example, usable 700 gives 335.
        var widths = new[] { 70.0, usable - 70 - 40 - 70 - 90 - 95, 40, 70, 90, 95 };
        var rows = order.Items.Select(i => new[]
        {
            i.Product?.InternalCode ?? string.Empty,
            i.Product?.Description ?? $"Produto #{i.ProductId}",
            (i.Product?.PurchaseUnit ?? Core.Enums.ProductUnitType.UN).ToString(),
            PrintBlocks.Qty(i.Quantity),
            PrintBlocks.Money(i.UnitCost),
            PrintBlocks.Money(i.Subtotal)
        }).ToList();
        // rightFrom 3 right-aligns the quantity, unit cost and subtotal columns.
        document.Blocks.Add(PrintBlocks.ItemsTable(headers, widths, rows, rightFrom: 3));

        var totals = new List<(string, string, bool)>();
        // The subtotal and discount lines appear only when a discount exists. The total line is
        // always added and is rendered bold.
        if (order.Discount > 0)
        {
            totals.Add(("Subtotal", PrintBlocks.Money(order.Subtotal), false));
            // The minus sign is prepended to the formatted amount, so the discount is stored as a
            // positive value.
            totals.Add(("Desconto", "−" + PrintBlocks.Money(order.Discount), false));
        }
        totals.Add(("Total do pedido", PrintBlocks.Money(order.Total), true));
        document.Blocks.Add(PrintBlocks.Totals(usable, totals));

        if (!string.IsNullOrWhiteSpace(order.Notes))
        {
            document.Blocks.Add(new Paragraph(new Run("Observações")) { FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 4) });
            document.Blocks.Add(new Paragraph(new Run(order.Notes)));
        }

        document.Blocks.Add(PrintBlocks.Signatures("Comprador", "Fornecedor (de acordo)"));
        return document;
    }

    public static FlowDocument BuildReceipt(GoodsReceipt receipt, Size page, Thickness padding)
    {
        var document = PrintBlocks.NewDocument(page, padding);
        var usable = page.Width - padding.Left - padding.Right;

        document.Blocks.Add(PrintBlocks.Heading(ReceiptTitle(receipt), null));

        var info = new List<(string Label, string Value)>
        {
            ("Recebida em", receipt.ReceivedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm", PrintBlocks.PtBr)),
            ("Pedido", receipt.PurchaseOrder?.Number ?? "avulsa (sem pedido)")
        };
        if (!string.IsNullOrEmpty(receipt.User?.Name))
            info.Add(("Recebido por", receipt.User.Name));
        document.Blocks.Add(PrintBlocks.SideBySide(usable, SupplierBlock(receipt.Supplier), PrintBlocks.InfoBlock(info)));

        var headers = new[] { "Código", "Produto", "Qtd", "Custo unit.", "Custo anterior", "Custo novo", "Subtotal" };
        // Six fixed columns use 460 units and the product column takes the rest. For example,
        // usable 700 gives 240.
        var widths = new[] { 65.0, usable - 65 - 60 - 80 - 85 - 80 - 90, 60, 80, 85, 80, 90 };
        var rows = receipt.Items.Select(i => new[]
        {
            i.Product?.InternalCode ?? string.Empty,
            i.Product?.Description ?? $"Produto #{i.ProductId}",
            PrintBlocks.Qty(i.Quantity) + " " + (i.Product?.UnitType ?? Core.Enums.ProductUnitType.UN),
            PrintBlocks.Money(i.UnitCost),
            PrintBlocks.Money(i.PreviousCost),
            PrintBlocks.Money(i.NewCost),
            PrintBlocks.Money(i.Subtotal)
        }).ToList();
        document.Blocks.Add(PrintBlocks.ItemsTable(headers, widths, rows, rightFrom: 2));

        document.Blocks.Add(PrintBlocks.Totals(usable, new[] { ("Total da entrada", PrintBlocks.Money(receipt.TotalAmount), true) }));

        if (!string.IsNullOrWhiteSpace(receipt.Notes))
        {
            document.Blocks.Add(new Paragraph(new Run("Observações")) { FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 4) });
            document.Blocks.Add(new Paragraph(new Run(receipt.Notes)));
        }

        document.Blocks.Add(PrintBlocks.Signatures("Conferido por", "Entregador / fornecedor"));
        return document;
    }

    /// <summary>
    /// A null supplier prints only the caption and a dash. Otherwise each non-blank detail becomes
    /// a muted line under the bold legal name, and empty fields are skipped.
    /// </summary>
    private static Section SupplierBlock(Supplier? supplier)
    {
        var section = new Section();
        section.Blocks.Add(new Paragraph(new Run("FORNECEDOR")) { FontSize = 9, Foreground = PrintBlocks.Muted, Margin = new Thickness(0, 0, 0, 2) });
        if (supplier is null)
        {
            section.Blocks.Add(new Paragraph(new Run("—")));
            return section;
        }

        section.Blocks.Add(new Paragraph(new Run(supplier.RazaoSocial)) { FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0) });

        var lines = new List<string>();
        // The trade name is shown only when it differs from the legal name, to avoid printing the
        // same name twice.
        if (!string.IsNullOrWhiteSpace(supplier.NomeFantasia) && supplier.NomeFantasia != supplier.RazaoSocial)
            lines.Add(supplier.NomeFantasia);
        if (!string.IsNullOrWhiteSpace(supplier.CpfCnpj))
            lines.Add((supplier.CpfCnpj.Count(char.IsDigit) > 11 ? "CNPJ " : "CPF ") + supplier.CpfCnpj);
        var address = string.Join(", ", new[] { supplier.Endereco, supplier.Numero, supplier.Bairro }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var place = string.Join(" / ", new[] { supplier.Cidade, supplier.Estado }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (address.Length > 0 || place.Length > 0)
            lines.Add(string.Join(" — ", new[] { address, place }.Where(s => s.Length > 0)));
        var contact = string.Join("  ·  ", new[] { supplier.Telefone, supplier.Email }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (contact.Length > 0)
            lines.Add(contact);

        foreach (var line in lines)
            section.Blocks.Add(new Paragraph(new Run(line)) { Foreground = PrintBlocks.Muted, Margin = new Thickness(0, 1, 0, 0) });
        return section;
    }
}
