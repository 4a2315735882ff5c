/*
 * Holds the printable snapshot of a sale: company identity, sale header, item and payment lines,
 * stored totals and the reprint flag. FromSale fills it from a persisted sale and its company,
 * ordering items and payments by Id and replacing missing product data. Sample builds fixed
 * example data for the settings preview. CompanyAddress joins the company's address pieces into
 * one line for both of them.
 */
using System.Linq;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Printing;

/// <summary>One sale line as printed on the cupom.</summary>
public sealed record ReceiptItem(
    string Code,
    string Description,
    decimal Quantity,
    string Unit,
    decimal UnitPrice,
    decimal Total);

/// <summary>One payment line as printed on the cupom.</summary>
public sealed record ReceiptPayment(string Name, decimal Amount, string? Reference = null);

/// <summary>
/// Everything needed to print a sale cupom / Pré-venda. Built from a persisted
/// sale, so the print always reads the stored totals.
/// </summary>
public sealed class ReceiptData
{
    /// <summary>Company trade name (priority), falls back to the legal name.</summary>
    public string? TradeName { get; init; }

    /// <summary>Legal name &mdash; razão social.</summary>
    public string LegalName { get; init; } = string.Empty;

    /// <summary>CNPJ or CPF, raw &mdash; formatted at print time.</summary>
    public string? Document { get; init; }

    /// <summary>Consolidated address, one line.</summary>
    public string? Address { get; init; }

    /// <summary>
    /// Printed as "Tel: " plus the value, only when not blank.
    /// </summary>
    public string? Phone { get; init; }

    /// <summary>
    /// Printed after "Venda " on the sale line.
    /// </summary>
    public string SaleNumber { get; init; } = string.Empty;
    public DateTimeOffset SoldAt { get; init; }
    public string? SellerName { get; init; }
    public string? CustomerName { get; init; }
    public string? CustomerDocument { get; init; }

    /// <summary>
    /// Defaults to an empty array, so Build can enumerate and count items without a null check.
    /// </summary>
    public IReadOnlyList<ReceiptItem> Items { get; init; } = Array.Empty<ReceiptItem>();

    /// <summary>
    /// The three totals are printed as stored and never recomputed from the items; Subtotal and
    /// Discount appear only when Discount is above zero.
    /// </summary>
    public decimal Subtotal { get; init; }
    public decimal Discount { get; init; }
    public decimal Total { get; init; }
    public IReadOnlyList<ReceiptPayment> Payments { get; init; } = Array.Empty<ReceiptPayment>();
    /// <summary>
    /// Printed only when above zero and at least one payment exists.
    /// </summary>
    public decimal Change { get; init; }
    /// <summary>
    /// Switches the title to the "2a VIA" variant.
    /// </summary>
    public bool Reprint { get; init; }

    /// <summary>
    /// Maps a persisted sale + company into the printable snapshot.
    /// </summary>
    public static ReceiptData FromSale(Sale sale, Company company, bool reprint = false)
    {
        // A missing customer, or one marked as consumidor final, leaves the name and document
        // empty, so Build prints no customer lines.
        var customer = sale.Customer != null && !sale.Customer.IsConsumidorFinal
            ? sale.Customer : null;

        // Ordering by Id fixes the print order. Without a loaded product, the code is empty, the
        // description becomes "Produto #" plus ProductId and the unit is UN. Only products sold by
        // weight get "KG", which makes FormatQuantity print three decimals.
        var items = sale.Items
            .OrderBy(i => i.Id)
            .Select(i => new ReceiptItem(
                i.Product?.InternalCode ?? string.Empty,
                i.Product?.Description ?? $"Produto #{i.ProductId}",
                i.Quantity,
                i.Product?.SoldByWeight == true ? "KG" : "UN",
                i.UnitPrice,
                i.TotalAmount))
            .ToList();

        // A blank stored method name falls back to the label of the Method value;
        // ExternalReference becomes the authorization line under the payment.
        var payments = sale.Payments
            .OrderBy(p => p.Id)
            .Select(p => new ReceiptPayment(
                string.IsNullOrWhiteSpace(p.MethodName)
                    ? EnumLabels.Payment(p.Method)
                    : p.MethodName,
                p.Amount,
                p.ExternalReference))
            .ToList();

        return new ReceiptData
        {
            TradeName = company.TradeName,
            LegalName = company.LegalName,
            Document = company.Document,
            Address = CompanyAddress(company),
            Phone = company.Phone,
            SaleNumber = sale.SaleNumber,
            SoldAt = sale.SoldAt,
            SellerName = sale.Seller?.Name,
            CustomerName = customer?.Nome,
            CustomerDocument = customer?.CpfCnpj,
            Items = items,
            Subtotal = sale.SubtotalAmount,
            Discount = sale.DiscountAmount,
            Total = sale.TotalAmount,
            Payments = payments,
            Change = sale.ChangeAmount,
            Reprint = reprint
        };
    }

    /// <summary>Sample data for the settings preview.</summary>
    public static ReceiptData Sample(Company company) => new()
    {
        TradeName = company.TradeName,
        LegalName = string.IsNullOrWhiteSpace(company.LegalName) ? "Sua Empresa" : company.LegalName,
        Document = company.Document,
        Address = CompanyAddress(company),
        Phone = company.Phone,
        SaleNumber = $"V{DateTime.Now:yyyyMMdd}-0001",
        SoldAt = DateTimeOffset.Now,
        SellerName = "Operador",
        CustomerName = "Cliente Exemplo",
        Items = new[]
        {
            new ReceiptItem("1", "Pao frances", 0.350m, "KG", 15.90m, 5.57m),
            new ReceiptItem("25", "Cafe com leite grande", 2, "UN", 6.50m, 13.00m),
            new ReceiptItem("108", "Bolo de cenoura com cobertura de chocolate (fatia)", 1, "UN", 8.90m, 8.90m)
        },
        Subtotal = 27.47m,
        Discount = 0.47m,
        Total = 27.00m,
        Payments = new[]
        {
            new ReceiptPayment("Dinheiro", 20.00m),
            new ReceiptPayment("Debito", 10.00m, "123456")
        },
        Change = 3.00m
    };

    /// <summary>
    /// City and state are joined by "/" and then joined to the street part with " - ", with blank
    /// pieces skipped. Address "X", City "C" and State "S" give "X - C/S"; only State gives "X -
    /// S". When every piece is blank the result is null, and the receipt prints no address line.
    /// </summary>
    private static string? CompanyAddress(Company company)
    {
        var locality = string.Join("/", new[] { company.City, company.State }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        var parts = new[] { company.Address, locality }
            .Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        return parts.Count == 0 ? null : string.Join(" - ", parts);
    }
}
