using System.Globalization;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Core.Operations;

/// <summary>
/// Cálculos centrais do pedido de compra: custo sugerido por embalagem, rótulo do embalado,
/// quantidades solicitadas e recebidas e compromisso financeiro ainda aberto.
/// </summary>
public static class PurchaseMath
{
    /// <summary>
    /// The culture is fixed so the package factor always uses a comma as the decimal separator, for
    /// example "Caixa c/ 1,5 Kg", whatever the thread culture is.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Custo sugerido por embalagem: custo por unidade de venda × unidades da embalagem (mínimo 1).</summary>
    public static decimal SuggestedCost(Product product) => decimal.Round(product.CostPrice * Math.Max(1m, product.UnitsPerPackage), 2);

    /// <summary>Rótulo do embalado atual do item, ou a unidade de venda quando o fator é 1.</summary>
    public static string UnitLabel(Product product)
        => product.UnitsPerPackage > 1m
            ? $"{product.PurchaseUnit} c/ {product.UnitsPerPackage.ToString("0.###", PtBr)} {product.UnitType}"
            : product.UnitType.ToString();

    /// <summary>Total solicitado do pedido.</summary>
    public static decimal OrderedQuantity(PurchaseOrder order) => order.Items.Sum(static i => i.Quantity);

    /// <summary>Total já recebido do pedido. Em cada item, não ultrapassa o solicitado.</summary>
    public static decimal ReceivedQuantity(PurchaseOrder order) => order.Items.Sum(static i => Math.Min(i.Quantity, i.QuantityReceived));

    /// <summary>Fração do pedido já recebida, entre 0 e 1.</summary>
    public static double ReceivedFraction(PurchaseOrder order)
    {
        // An order with no quantity, or a negative one, reports 0 instead of dividing by zero.
        var ordered = OrderedQuantity(order);
        // The clamp to 1 keeps the fraction within range. ReceivedQuantity already caps each item,
        // so this is only a second guard.
        return ordered <= 0 ? 0 : (double)Math.Min(1m, ReceivedQuantity(order) / ordered);
    }

    /// <summary>Compromisso financeiro ainda aberto do pedido. Zerado quando o pedido não está aberto.</summary>
    public static decimal PendingValue(PurchaseOrder order)
        => !IsOpen(order.Status)
            ? 0
            : decimal.Round(order.Items.Sum(static i => i.QuantityPending * i.UnitCost), 2);

    /// <summary>
    /// Confirmed and partially received orders still count as open. PendingValue and CanCancel both
    /// depend on this set.
    /// </summary>
    public static bool IsOpen(PurchaseOrderStatus status)
        => status is PurchaseOrderStatus.Open or PurchaseOrderStatus.PartiallyReceived or PurchaseOrderStatus.Sent;

    /// <summary>Só pedido aberto sem recebimento algum pode ser cancelado.</summary>
    public static bool CanCancel(PurchaseOrder order)
        => IsOpen(order.Status) && order.Items.All(static i => i.QuantityReceived <= 0);
}
