using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Operations;

/// <summary>
/// Cálculo de devolução por item de venda. O valor devolvido da unidade é o total do
/// item dividido pela quantidade vendida, ajustado pela razão total/subtotal da venda.
/// </summary>
public static class SaleRefunds
{
    /// <summary>Valor total a devolver para <paramref name="quantity"/> unidades de <paramref name="item"/>.</summary>
    public static decimal ItemRefund(Sale sale, SaleItem item, decimal quantity)
    {
        // A non-positive sold or requested quantity refunds nothing, which also avoids dividing by
        // zero.
        if (item.Quantity <= 0 || quantity <= 0) return 0;
        // The ratio spreads sale-level discounts over the items. Example: subtotal 100 and total
        // 90 give 0.9, so an item of 20 for 2 units refunds 9.00 per unit.
        var ratio = sale.SubtotalAmount > 0 ? sale.TotalAmount / sale.SubtotalAmount : 1m;
        // Rounding happens once, after the multiplication, so a per-unit value is never rounded
        // before scaling.
        return decimal.Round(item.TotalAmount / item.Quantity * quantity * ratio, 2);
    }

    /// <summary>Valor líquido pago em dinheiro que a loja mantém: dinheiro entregue menos troco.</summary>
    public static decimal CashKept(Sale sale)
        => Math.Max(0, sale.Payments.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount) - sale.ChangeAmount);

    /// <summary>Valor registrado como fiado.</summary>
    public static decimal OnAccount(Sale sale)
        => sale.Payments.Where(p => p.Method == PaymentMethod.OnAccount).Sum(p => p.Amount);

    /// <summary>Valor pago em pix, cartão ou qualquer outro meio (exceto dinheiro e fiado).</summary>
    public static decimal PaidElsewhere(Sale sale)
        => sale.Payments.Where(p => p.Method is not (PaymentMethod.Cash or PaymentMethod.OnAccount)).Sum(p => p.Amount);
}
